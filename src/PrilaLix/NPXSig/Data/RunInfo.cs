/*
 * Holds the details of one run as given to its constructor: the file name, two plate names,
 * whether the run is split in two and whether it is right annotated.
 */
namespace PrilaLix.NPXSig.Data
{
    public class RunInfo
    {
        public string Filename { get; set; }

        public string Plate1Name { get; set; }

        public string Plate2Name { get; set; }

        public bool RunSplitedIn2 { get; set; }

        public bool IsRightAnnotated { get; set; }



        public RunInfo(string filename, string plate1Name, string plate2Name, bool runSplitedIn2, bool isRightAnnotated)
        {
            Filename = filename;
            Plate1Name = plate1Name;
            Plate2Name = plate2Name;
            RunSplitedIn2 = runSplitedIn2;
            IsRightAnnotated = isRightAnnotated;
        }

    }
}
