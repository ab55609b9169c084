/*
 * Static predicates over sample types, usable as filters. Each one compares by reference against
 * the shared SampleType instances, so it matches only those exact objects.
 */
namespace PrilaLix
{
    public class SampleRule
    {

        public static bool ExceptNotUsed(ISampleType sampleType)
        {
            return sampleType != SampleType.NotUsed;
        }

        public static bool IsSample(ISampleType sampleType)
        {
            return sampleType == SampleType.Sample;
        }

        public static bool IsNegativeControl(ISampleType sampleType)
        {
            return sampleType == SampleType.NegCtrl;
        }
    }
}
