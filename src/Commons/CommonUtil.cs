/*
 * Returns conflictname if the list lacks it, else the first free "name (n)" from n = 1; with "A"
 * and "A (1)" taken it returns "A (2)".
 */
namespace TraceTrainerNet8.Commons
{
    public class CommonUtil
    {
        public static string NameConflict(List<string> list, string conflictname)
        {
            string result = conflictname;
            int i = 1;
            while (list.Contains(result))
            {
                result = $"{conflictname} ({i})";
                i++;
            }
            return result;

        }
    }
}
