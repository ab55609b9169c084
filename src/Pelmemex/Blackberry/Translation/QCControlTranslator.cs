/*
 * Extension methods flatten the project's nested QC control collections into a list of
 * QCControlVM, copying each control's descriptive and validation fields one to one.
 */
using Pelmemex.Blackberry.ViewModels;
using PrilaLix;
using System.Collections.Generic;

namespace Pelmemex.Blackberry.Translation
{
    public static class QCControlTranslator
    {
        public static IEnumerable<QCControlVM> GetAllQCControlVMsFromOlink(
            this Project proj)
        {
            List<QCControlVM> response = new List<QCControlVM>();
            foreach (var qcType in proj.AllQCControls)
            {
                // Every control under every QC type is mapped, with nothing filtered or
                // deduplicated.
                foreach (var control in qcType.Value.Values)
                {
                    response.Add(GetQCControlInfoVMFromOlink(control));
                }
            }

            return response;
        }

        public static QCControlVM GetQCControlInfoVMFromOlink(
            this PrilaLix.Interface.IQCControl qCControl)
        {
            QCControlVM response = new QCControlVM
            {
                Guid = qCControl.GUID,
                SupportsPanelType = qCControl.SupportsPanelType,
                FileName = qCControl.FileName,
                PanelFileName = qCControl.PanelFileName,
                PanelName = qCControl.PanelName,
                Name = qCControl.Name,
                PanelShortName = qCControl.PanelShortName,
                DatafileVersion = qCControl.DatafileVersion,
                ControlSampleDataFileVersion = qCControl.ControlSampleDatafileVersion,
                Comment = qCControl.Comment,
                ValidationText = qCControl.ValidationText,
                IsValid = qCControl.IsValid,
                IsValidated = qCControl.IsValidated,
            };
            // The source keys are dropped and replaced by consecutive integers starting at 0, in
            // key enumeration order, so a source keyed "A" and "B" comes out keyed 0 and 1.
            var cqcs = new Dictionary<int, Dictionary<string, ControlSampleQC>>();
            int i = 0;
            foreach (var key in qCControl.ControlSampleQCs.Keys)
            {
                cqcs.Add(i++, qCControl.ControlSampleQCs[key]);
            }
            response.ControlSampleQCs = cqcs;


            return response;
        }

    }
}
