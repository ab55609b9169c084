/*
 * Holds one QC check's name, description, result, recommended limit with display affixes, failed
 * and assay-related flags, and the Type that drives result formatting and the type code stored on
 * save.
 */
using System;
using System.Globalization;
using System.IO;

namespace PrilaLix
{
    public class QCCriteria
    {
        public string PrefixRecommendedValue { get; set; } = "≤";
        public string CriteriaDescription { get; set; }
        public string Name { get; set; }
        public Double Result { get; set; }
        public string PostfixResult { get; set; }
        public string DescriptionShort { get; set; }
        public Double Recommended { get; set; }
        public string PostfixRecommendedValue { get; set; }
        public Type Type { get; set; }
        public bool Failed { get; set; }
        public bool AssayRelated { get; set; }

        /// <summary>
        /// int rounds to a whole number, double shows two decimals in invariant culture or NaN, and
        /// any other Type uses the current culture's default.
        /// </summary>
        public string FormattedResult
        {
            get
            {
                if (Type == typeof(int))
                {
                    return Result.ToString("0");
                }
                else if (Type == typeof(double))
                {
                    if (Double.IsNaN(Result))
                    {
                        return "NaN";
                    }

                    return Result.ToString("F2", CultureInfo.InvariantCulture);
                }

                return Result.ToString();
            }
        }

        /// <summary>
        /// Stores only name, limit, description, result, failed flag and a type code (1 int, 2
        /// double, 0 otherwise). Name and CriteriaDescription must not be null, as BinaryWriter
        /// rejects null strings.
        /// </summary>
        public void WriteToFile(BinaryWriter bw)
        {
            bw.Write(Name);
            bw.Write(Recommended);
            bw.Write(CriteriaDescription);
            bw.Write(Result);
            bw.Write(Failed);
            if (Type == typeof(int))
            {
                bw.Write((Byte)1);
            }
            else if (Type == typeof(double))
            {
                bw.Write((Byte)2);
            }
            else
            {
                bw.Write((Byte)0);
            }
        }

        /// <summary>
        /// Reads in WriteToFile's order; code 0 comes back as string, and an unknown code leaves
        /// Type unchanged.
        /// </summary>
        public void ReadFromFile(BinaryReader br)
        {
            Name = br.ReadString();
            Recommended = br.ReadDouble();
            CriteriaDescription = br.ReadString();
            Result = br.ReadDouble();
            Failed = br.ReadBoolean();
            var typeNum = br.ReadByte();
            if (typeNum == 0)
            {
                this.Type = typeof(string);
            }
            else if (typeNum == 1)
            {
                this.Type = typeof(int);
            }
            else if (typeNum == 2)
            {
                this.Type = typeof(double);
            }
        }
    }
}
