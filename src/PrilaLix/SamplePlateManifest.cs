/*
 * Holds a plate manifest: a plate ID, a list of annotation strings and one
 * SampleManifestAnnotation per sample. It saves and loads in a matching field order, and the
 * per-sample blocks are delegated to each annotation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrilaLix
{
    public class SamplePlateManifest
    {
        public Guid GUID { get; private set; } = Guid.NewGuid();

        public List<string> CustomAnnotations { get; } = new List<string>();

        public List<SampleManifestAnnotation> SampleDefinitions { get; set; } = new List<SampleManifestAnnotation>();
        public List<string> ImportWarnings { get; set; } = new List<string>();
        public SamplePlateManifest() {}

        public string PlateID { get; set; }
        public Byte[] EncryptedPlateID { get; set; }

        /// <summary>
        /// Replaces SampleDefinitions with a new sorted list. E.g. wells (row 0, col 1), (1, 0),
        /// (0, 0) sort by row to (0,0), (0,1), (1,0) and by column to (0,0), (1,0), (0,1). OrderBy
        /// is stable, so entries at equal positions keep their order.
        /// </summary>
        public void SortSamples(Boolean byRow)
        {
            if (byRow)
            {
                SampleDefinitions = SampleDefinitions.OrderBy(x => x.WellRow).ThenBy(x => x.WellColumn).ToList();
            }
            else
            {
                SampleDefinitions = SampleDefinitions.OrderBy(x => x.WellColumn).ThenBy(x => x.WellRow).ToList();
            }

        }

        public void WriteAuxilaryFile(BinaryWriter bw)
        {
            bw.Write(GUID.ToString());
            // PlateID must be non-null here, because BinaryWriter rejects a null string.
            bw.Write(PlateID);

            bw.Write((Int16)CustomAnnotations.Count);
            foreach (var annotation in CustomAnnotations)
            {
                bw.Write(annotation);
            }

            bw.Write((Int16)SampleDefinitions.Count);
            foreach (var sampleDef in SampleDefinitions)
            {
                sampleDef.WriteAuxilaryFile(bw);
            }

            if (EncryptedPlateID != null)
            {
                bw.Write((Int16)EncryptedPlateID.Length);
                bw.Write(EncryptedPlateID);
            }
            else
            {
                bw.Write((Int16)0);
            }
        }

        /// <summary>
        /// Adds to the existing lists instead of replacing them, so reading into a used instance
        /// adds to what it already holds. The stored GUID overwrites the one made at construction.
        /// Schema is only passed on to each annotation.
        /// </summary>
        public void ReadAuxilaryFile(BinaryReader br, Int32 schema)
        {
            GUID = new Guid(br.ReadString());
            PlateID = br.ReadString();

            Int16 tempCount = br.ReadInt16();
            for (Int32 i = 0; i < tempCount; i++)
            {
                CustomAnnotations.Add(br.ReadString());
            }

            tempCount = br.ReadInt16();
            for (Int32 i = 0; i < tempCount; i++)
            {
                var anno = new SampleManifestAnnotation();
                anno.ReadAuxilaryFile(br, schema);
                SampleDefinitions.Add(anno);
            }
            Int16 count = br.ReadInt16();

            if (count > 0)
            {
                EncryptedPlateID = br.ReadBytes(count);
            }
        }
    }
}
