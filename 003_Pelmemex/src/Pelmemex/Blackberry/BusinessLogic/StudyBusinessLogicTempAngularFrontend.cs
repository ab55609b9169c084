using System.IO.Compression;
using Pelmemex.Blackberry.ConfigStore;
using Pelmemex.Blackberry.Data;
using Pelmemex.Blackberry.FileFormats;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.ViewModels;
using DataAccessLibrary = Pelmemex.Blackberry.DataAccess;
using BCC = Pelmemex.Blackberry.Common;
using Pelmemex.Blackberry.Resources;
using Pelmemex.Core.Logger;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Heatmaps;
using Pelmemex.Blackberry.Itrace;
using Pelmemex.Blackberry.Reports.CSV;
using static System.Collections.Specialized.BitVector32;
using Pelmemex.Blackberry.Resources.AppData;
using PrilaLix;

namespace Pelmemex.Blackberry.BusinessLogic
{
    public class StudyBusinessLogicTempAngularFrontend
    {
    }
}
