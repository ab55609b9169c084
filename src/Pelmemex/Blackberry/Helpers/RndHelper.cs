/*
 * Turns R&D mode on only when rnd.cfg in the given config folder holds exactly a fixed string.
 */
using System;
using Pelmemex.Blackberry.Interfaces;
using System.IO;

namespace Pelmemex.Blackberry.Helpers
{
  public class RndHelper
  {
    public const string RndConfigFile = "rnd.cfg";
    
    public static void SetRndStatus(IBlackberryAppData applicationData, string configFolder, bool user)
    {
        // Specific file to check for RnD mode
        string rndCfgFile = Path.Combine(configFolder, RndConfigFile);
        // Reset first so a missing file or failed read leaves the mode off.
        applicationData.RnDEnabled = false;
        if (File.Exists(rndCfgFile))
        {
            try
            {
                var tmp = File.ReadAllText(rndCfgFile);
                // Whole-file exact match with no trimming, so a trailing newline keeps the mode
                // off.
                applicationData.RnDEnabled = (tmp.Equals("<RND_UNLOCK_KEY>"));
            }
            catch (Exception ex)
            {
                // Read errors are ignored when user is true; otherwise they are rethrown wrapped
                // with the file path.
                if(!user){ throw new FileLoadException("Failed to load user confige cfg-file: " + rndCfgFile, ex);}
            }
        }
    }
  }
}
