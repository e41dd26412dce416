/*
 * Read-only latitude and longitude; MathUtil and MockUtil take it as a generic constraint.
 */
namespace TraceTrainerNet8.Models
{
    public interface ILocation
    {
        double Latitude { get;}
        double Longitude { get;}
    }
}
