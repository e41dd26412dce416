/*
 * Collects sessions as two parallel lists: AddSession appends to both, so index n of
 * SessionSummary belongs with index n of SessionTTResult.
 */
using TraceTrainerNet8.DTOs;

namespace TraceTrainerNet8.Models.MiddleWareContainer
{
    public class SessionDTOContainer
    {
        public List<List<HistorySummary>> SessionSummary { get; private set; } = new();

        public List<List<TTResult>> SessionTTResult { get; private set; } = new();

        public void AddSession(List<HistorySummary> deepSummaryList, List<TTResult> fixResults)
        {
            SessionSummary.Add(deepSummaryList);

            SessionTTResult.Add(fixResults);
        }
    }
}
