/*
 * Declares StudyBusinessLogicTempAngularFrontend, a public class with no fields, properties or
 * methods, so it adds no behavior.
 */
using System.IO.Compression;
using Pelmemex.Blackberry.ConfigStore;
using Pelmemex.Blackberry.Data;
using Pelmemex.Blackberry.FileFormats;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.ViewModels;
using Pelmemex.Blackberry.Helpers;
using static System.Collections.Specialized.BitVector32;
using PrilaLix;

namespace Pelmemex.Blackberry.BusinessLogic
{
    public class StudyBusinessLogicTempAngularFrontend
    {
    }
}
