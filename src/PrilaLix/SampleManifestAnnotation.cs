/*
 * Holds one sample row of a plate manifest, with its well position and free-form annotations, and
 * writes it in a fixed field order that ReadAuxilaryFile reads back in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PrilaLix
{
    public class SampleManifestAnnotation
    {
        public Dictionary<string, string> CustomAnnotations { get; } = new Dictionary<string, string>();

        public SampleManifestAnnotation() { }

        public string SampleID { get; set; }
        public string SampleTypeAlias { get; set; }

        public Byte[] EncryptedSampleID { get; set; }

        public string Well { get; set; }
        public Int32 WellIndex { get; set; }
        public Int32 WellColumn { get; set; }
        public Int32 WellRow { get; set; }

        /// <summary>
        /// SampleID and Well are written as given and must be non-null, because BinaryWriter
        /// rejects a null string; only SampleTypeAlias is replaced by an empty string.
        /// </summary>
        public void WriteAuxilaryFile(BinaryWriter bw)
        {
            bw.Write(SampleID);
            bw.Write(SampleTypeAlias ?? String.Empty);
            bw.Write(Well);
            bw.Write(WellIndex);
            bw.Write(WellColumn);
            bw.Write(WellRow);

            // The count is stored as Int16, as is the ID byte length below, so both must stay
            // under 32768 to read back.
            bw.Write((Int16)CustomAnnotations.Count);
            foreach (var annoKvp in CustomAnnotations)
            {
                bw.Write(annoKvp.Key);
                bw.Write(annoKvp.Value);
            }

            if (EncryptedSampleID != null)
            {
                bw.Write((Int16)EncryptedSampleID.Length);
                bw.Write(EncryptedSampleID);
            }
            else
            {
                bw.Write((Int16)0);
            }
        }

        public void ReadAuxilaryFile(BinaryReader br, Int32 schema)
        {
            SampleID = br.ReadString();
            // Files at schema 12 or lower have no alias, so it stays null.
            if (schema > 12)
                SampleTypeAlias = br.ReadString();

            Well = br.ReadString();
            WellIndex = br.ReadInt32();
            WellColumn = br.ReadInt32();
            WellRow = br.ReadInt32();

            Int16 tempCount = br.ReadInt16();
            for (Int32 i = 0; i < tempCount; i++)
            {
                String key = br.ReadString();
                String value = br.ReadString();
                // The indexer lets a repeated key overwrite the earlier value instead of throwing.
                CustomAnnotations[key] = value;
            }

            tempCount = br.ReadInt16();

            if (tempCount > 0)
            {
                EncryptedSampleID = br.ReadBytes(tempCount);
            }
        }
    }
}
