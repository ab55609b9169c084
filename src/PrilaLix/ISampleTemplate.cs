/*
 * Declares the sample fields a sample is built from, as filled by OafFileReader's SampleCopy and
 * passed to Sample.Create; all are read-only except Datapoints, which can also be set.
 */
using System.Collections.Generic;

namespace PrilaLix
{
    public interface ISampleTemplate
    {
        string Name { get; }
        string OriginalName { get; }
        string FailedReason { get; }
        ISampleType Type { get; }
        bool Flagged { get; }
        PlatePosition PlatePosition { get; }
        int Replicate { get; }
        bool Failed { get; }
        Dictionary<string, object> CustomValues { get; }
        Panel Panel { get; }
        Plate Plate { get; }
        System.Collections.Generic.Dictionary<int, DataPoint> Datapoints { get; set; }
    }
}
