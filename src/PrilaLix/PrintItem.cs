/*
 * Holds one element for printing: header, optional table header and edges, content object, kind,
 * anchor, position and font style. Constructors chain down to the header-only one, which sets
 * FontStyle to Regular, and AsBold switches it to Bold afterwards. The assembly attribute exposes
 * internal members to the PrilaLixUTest assembly.
 */
using System.Drawing;
using System.Runtime.CompilerServices;
[assembly: InternalsVisibleTo("PrilaLixUTest")]
namespace PrilaLix
{
    public class PrintItem
    {
        public PrintItem(string header)
        {
            this.FontStyle = FontStyle.Regular;
            this.Header = header;
        }

        public PrintItem(string header, PrintItems type) : this(header)
        {
            this.Type = type;
        }

        public PrintItem(string header, PrintItems type, object obj) : this(header, type)
        {
            this.Data = obj;
        }

        /// <summary>
        /// Every parameter is optional, so callers may name only what they give: content becomes
        /// Data and subHeader the TableHeader.
        /// </summary>
        public PrintItem(string header = null, PrintItems type = default, object content = null, string subHeader = null) : this(header, type, content)
        {
            this.TableHeader = subHeader;
        }

        public void AsBold()
        {
            this.FontStyle = FontStyle.Bold;
        }

        public string Header { get; set; }

        public string TableHeader { get; set; }

        public TableEdges TableEdges { get; set; }

        public object Data { get; set; }

        /// <summary>
        /// Type has no setter, so only the constructors that take a type can give it a value.
        /// </summary>
        public PrintItems Type { get; }

        protected AnchorStyles anchor;

        public AnchorStyles Anchor
        {
            get
            {
                return anchor;
            }
            set
            {
                anchor = value;
            }
        }

        public PointF Location { get; set; }

        public FontStyle FontStyle { get; set; }
    }
}
