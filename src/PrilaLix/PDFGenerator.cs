/*
 * Builds a PdfSharpCore document from the PrintItem queue, taking items from its front as pages
 * fill. ToPDF adds one page at a time and places each item top to bottom inside a fixed content
 * rectangle. It hands each item by type to the Draw helpers or CreateCoverPage. Each helper
 * returns the next y position. It either removes its item from printItems or, when only part fit,
 * leaves the shortened Data at index 0 so the next page carries on. A y value past the content
 * bottom is the shared signal for a page break, and items and their Data are changed as they are
 * drawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Globalization;

using PdfSharpCore;
using PdfSharpCore.Drawing;
using PdfSharpCore.Drawing.Layout;
using PdfSharpCore.Pdf;
using PdfSharpCore.Fonts;

namespace PrilaLix
{
  public partial class PDFGenerator
  {
    /// <summary>
    /// Guards Initialize so the font resolver is assigned only on the first call.
    /// </summary>
    private static bool initialized = false;
    /// <summary>
    /// Report colours; the brushes and pens below are built once from these and shared by every
    /// generator instance.
    /// </summary>
    private static XColor discoveryBlue = XColor.FromArgb(0, 85, 158);
    private static XColor focusBlue = XColor.FromArgb(162, 217, 245);
    private static XColor textGray = XColor.FromArgb(103, 112, 123);

    private static XColor targetGreen = XColor.FromArgb(7, 113, 131);

    private static readonly XSolidBrush targetGreenBrush = new XSolidBrush(targetGreen);
    private static readonly XPen targetGreenPen = new XPen(targetGreen);
    private static readonly XSolidBrush discoveryBlueBrush = new XSolidBrush(discoveryBlue);
    private static readonly XPen discoveryBluePen = new XPen(discoveryBlue);
    private static readonly XSolidBrush focusBlueBrush = new XSolidBrush(focusBlue);
    private static readonly XPen focusBluePen = new XPen(focusBlue);
    private static readonly XSolidBrush textGrayBrush = new XSolidBrush(textGray);
    private static readonly XPen textGrayPen = new XPen(textGray);
    private static readonly XSolidBrush textBlackBrush = new XSolidBrush(XColors.Black);
    private static readonly XPen textBlackPen = new XPen(XColors.Black);

    /// <summary>
    /// Work queue consumed by ToPDF: finished items are removed and partly drawn ones keep only
    /// their undrawn remainder, so the list is empty after a successful ToPDF and a second call
    /// yields a document with no pages.
    /// </summary>
    private readonly List<PrintItem> printItems;
    /// <summary>
    /// Read only by CreateCoverPage, which takes the panel type of the first plate.
    /// </summary>
    private readonly Project project;

    private readonly XFont coverPageTitle1Font, coverPageTitle2Font, coverPageTextFont;
    private readonly XFont heading1Font, heading2Font, heading3Font;
    private readonly XFont tableHeaderFont, tableBodyFont, bodyTextFont, footnoteFont, footerLinkFont;
    private readonly XFont pageNumberFont;

    /// <summary>
    /// Counter handed to each new PdfSignatureField and then incremented; the cover page fields and
    /// SignatureField items share it, starting at 1 per generator.
    /// </summary>
    private int signatureIndex;

    /// <summary>
    /// Ensure that the FontResource is present, this needs to be run before any PDF
    /// generating code is executed.
    /// </summary>
    public static void Initialize() {
      // Later calls leave GlobalFontSettings.FontResolver as it is.
      if ( !initialized ) {
        GlobalFontSettings.FontResolver = new LorlemexFontResolver();
      }

      initialized = true;
    }

    /// <summary>
    /// Gets or sets optional path for a logo image to be shown on the front page.
    /// Placed in the bottom right corner.
    /// </summary>
    public string CustomLogoPath { get; set; }

    /// <summary>
    /// Gets the application version
    /// </summary>
    public string ApplicationVersion { get; set; } = Assembly.GetEntryAssembly().GetName().Version.ToString();

    /// <summary>
    /// Gets or sets the company name. Used in the document subject.
    /// </summary>
    public string CompanyName { get; set; } = "Lorlemex NPX Manager";

    /// <summary>
    /// Gets or sets the application name. Used in the document creator.
    /// </summary>
    public string ApplicationName { get; set; } = "Lorlemex NPX Manager";

    /// <summary>
    /// Gets or sets the project type name used on the front page.
    /// </summary>
    public string ProjectTypeName { get; set; } = "Project";

    /// <summary>
    /// Calls Initialize first so the resolver is set before any of the fonts below are created; all
    /// fonts use one family in Thin or Regular weight at sizes from 9 to 42 points.
    /// </summary>
    public PDFGenerator(Project p, List<PrintItem> pi) {
      Initialize();
      project = p;
      printItems = pi;
      signatureIndex = 1;
      bodyTextFont = new XFont("#Swedish Gothic Thin", 12);
      footnoteFont = new XFont("#Swedish Gothic Thin", 10);
      coverPageTitle1Font = new XFont("#Swedish Gothic Thin", 42);
      coverPageTitle2Font = new XFont("#Swedish Gothic Thin", 31);
      coverPageTextFont = new XFont("#Swedish Gothic Regular", 14);
      heading1Font = new XFont("#Swedish Gothic Thin", 16);
      heading2Font = new XFont("#Swedish Gothic Thin", 14);
      heading3Font = new XFont("#Swedish Gothic Thin", 12);
      tableHeaderFont = new XFont("#Swedish Gothic Regular", 9);
      pageNumberFont = new XFont("#Swedish Gothic Regular", 10);
      tableBodyFont = new XFont("#Swedish Gothic Thin", 9);
      footerLinkFont = new XFont("#Swedish Gothic Thin", 16);
    }

    /// <summary>
    /// Save the document with default report Ids.
    /// </summary>
    /// <param name="filename">This is the output file name.</param>
    public void ToPDFFile(string filename) {
      // Uses ToPDF's empty defaults, so no ID line is printed at the top of the pages.
      this.ToPDF().Save(filename);
    }

    /// <summary>
    /// Converts to PDF.
    /// </summary>
    /// <param name="reportID">reportID to put in the upper left corner.</param>
    /// <param name="studyID">studyID to put in the upper left corner.</param>
    /// <param name="runIDsInReport">runIds to put in the upper left corner.</param>
    public PdfDocument ToPDF(string reportID = "", string studyID = "", string runIDsInReport = "") {
      PdfDocument doc = new PdfDocument();
      doc.Info.Subject = $"{CompanyName} Analysis Report";
      doc.Info.Keywords = "Lorlemex, Proteomics, NPX";
      doc.Info.Creator = $"{ApplicationName} {ApplicationVersion}";
      doc.SecuritySettings.PermitModifyDocument = false;
      doc.Options.ColorMode = PdfColorMode.Rgb;
      // Counts pages so numbers are printed from the second page on; the first page gets none.
      int page = 0;
      Regex regex = new Regex("\\b[ ,\\.\\-:;]*");

      // Each pass adds and fills one page, and the loop ends only when the queue is empty, so
      // every branch below must eventually remove its item.
      while (printItems.Count > 0) {
        PdfPage pdfPage = doc.AddPage();
        // A4 in metric regions, Letter otherwise; the content box starts at (41, 91.5) and is 80
        // pt narrower and 170 pt shorter than the page, e.g. 515 x 672 on A4 (595 x 842) with its
        // bottom at 763.5.
        pdfPage.Size = RegionInfo.CurrentRegion.IsMetric ? PageSize.A4 : PageSize.Letter;
        XRect pageBounds = new XRect(41, 91.5, pdfPage.Width.Point - 80, pdfPage.Height.Point - 170);
        XGraphics g = XGraphics.FromPdfPage(pdfPage);

        // The ID line is printed only when all three IDs are non-empty.
        if (!string.IsNullOrEmpty(reportID) && !string.IsNullOrEmpty(studyID) && !string.IsNullOrEmpty(runIDsInReport)) {
          g.DrawString(
            $"Report ID: {reportID}, Study ID: {studyID}, " +
            $"Run IDs: {runIDsInReport}, Version: {ApplicationVersion}", footnoteFont, textGrayBrush,
            new XPoint(40, 40));
        }

        XSolidBrush blueBrush = new XSolidBrush(focusBlue);

        //Page numbers
        if (++page > 1) {
          // Page number at the left, 54 pt above the page's bottom edge.
          g.DrawString(page.ToString(), pageNumberFont, XBrushes.Black, new XPoint(50, (float)(pdfPage.Height.Point - 54)));
        }

        // NoSpace items waiting at the top of a new page are dropped so they add nothing there.
        while (printItems.Count > 0 && printItems[0].Type == PrintItems.NoSpace) {
          printItems.RemoveAt(0);
        }

        try {
          // Line height is a fixed 12 pt here and in every helper, whatever font is used.
          double lineHeight = 12;
          double yTop = pageBounds.Top;
          double xLeft = pageBounds.X;

          //While we have room
          while (printItems.Count > 0 && yTop < (pageBounds.Bottom - lineHeight)) {
            //The object we are trying to print
            PrintItem nextItem = printItems[0];

            if (nextItem.Header != null) {
              XFont hdrFont = heading1Font;

              // Section numbers choose the heading size: a match like "2.1" (3 characters) selects
              // heading2, "2.1.3" (5 characters) heading3, and no match keeps heading1; the
              // pattern can only match 3 or 5 characters.
              Regex regex2 = new Regex(@"\d\.\d(\.\d)?", RegexOptions.IgnoreCase);
              Match m = regex2.Match(nextItem.Header);
              if (m.Success && m.Length < 5) {
                hdrFont = heading2Font;
              }
              else if (m.Success && m.Length > 4) {
                hdrFont = heading3Font;
              }

              // Appendix headers are always heading2, overriding the section-number choice.
              if (nextItem.Type == PrintItems.Appendix) {
                hdrFont = heading2Font;
              }

              var measure = g.MeasureString(nextItem.Header, hdrFont);

              // Keeps an image with its header: unless the page is still empty, if the header plus
              // the scaled image passes the bottom, yTop is pushed past it so the next test breaks
              // the page; e.g. a 1030 x 600 image on a 515 pt wide box has scale 2 and needs 300
              // pt below the header.
              if (nextItem.Type == PrintItems.Image) {
                Image i = (Image)nextItem.Data;
                var scale = i.Width / pageBounds.Width;

                if (scale < 1) {
                  scale = 1;
                }

                if (yTop > pageBounds.Top && yTop + measure.Height + (i.Height / scale) > pageBounds.Bottom) {
                  yTop = pageBounds.Bottom + 10;
                }
              }

              //Not enough room
              if (yTop + measure.Height + (6 * lineHeight) > pageBounds.Bottom) {
                // A header needs its height plus 72 pt (six lines) below it, otherwise it moves to
                // the next page with its item; NoSpace items at the front are dropped and the loop
                // ends at once, so nothing is drawn here.
                yTop = pageBounds.Bottom + 10;

                while (printItems.Count > 0 && printItems[0].Type == PrintItems.NoSpace) {
                  printItems.RemoveAt(0);
                }

                break;
              }
              else if (nextItem.Type == PrintItems.NoPageBreak) {
                // NoPageBreak and VerticalTable headers need more room, 150 pt and 250 pt after
                // the header, checked only once the six-line test has passed.
                if (yTop + measure.Height + 150 > pageBounds.Bottom) {
                  yTop = pageBounds.Bottom + 10;
                  break;
                }
              }
              else if (nextItem.Type == PrintItems.VerticalTable) {
                if (yTop + measure.Height + 250 > pageBounds.Bottom) {
                  yTop = pageBounds.Bottom + 10;
                  break;
                }
              }

              g.DrawString(nextItem.Header, hdrFont, discoveryBlueBrush, xLeft, yTop);
              // Moves down by the font size plus 6 pt, not by the measured text height.
              yTop += hdrFont.Size + 6;

              // Cleared once drawn so a continued item is not headed again on the next page; the
              // cover page keeps its header because CreateCoverPage reads it as the subtitle.
              nextItem.Header = nextItem.Type == PrintItems.CoverPage ? nextItem.Header : null;
            }
            else {
              // Items without a header get a 6 pt gap above them.
              yTop += 6;
            }

            // Each case either removes the item at index 0 or leaves it for the next page; a case
            // that sets yTop past the bottom ends this page.
            switch (nextItem.Type) {
              case PrintItems.NoSpace:
                printItems.RemoveAt(0);
                break;
              case PrintItems.UserInfo:
                // UserInfo and Title only fill document metadata and draw nothing.
                doc.Info.Author = (string)nextItem.Data;
                printItems.RemoveAt(0);
                break;
              case PrintItems.Title:
                var title = (string)nextItem.Data;
                doc.Info.Title = title;
                printItems.RemoveAt(0);
                break;
              case PrintItems.CoverPage:
                // The cover page is laid out in its own box with 35 pt side margins, wider than
                // pageBounds.
                CreateCoverPage(pdfPage, new XRect(35, 70, pdfPage.Width.Point - 70, pdfPage.Height.Point - 140), g, nextItem);
                printItems.RemoveAt(0);
                yTop = pageBounds.Bottom + 10; //Hard page break
                break;
              case PrintItems.WebLink:
                // Create web link
                var format = new XStringFormat();
                // Data is display text and link target joined by an underscore: with exactly one
                // underscore the first part is drawn and the second becomes the link over the
                // measured box; any other count draws the whole string with no link.
                var str = (string)nextItem.Data;
                var parts = str.Split('_');
                format.LineAlignment = XLineAlignment.Near;
                var size = g.MeasureString(str, bodyTextFont);
                XRect rect = new XRect(xLeft, yTop, size.Width, size.Height);
                // If the line would pass the content bottom, the item stays and a page break
                // follows.
                if (rect.Bottom < pageBounds.Bottom) {
                  // Converts the drawing rectangle into PDF page coordinates for the link
                  // annotation.
                  PdfRectangle r = new PdfRectangle(g.Transformer.WorldToDefaultPage(rect));
                  if (parts.Length == 2) {
                    pdfPage.AddWebLink(r, parts[1]);
                    g.DrawString(parts[0], bodyTextFont, textGrayBrush, rect, format);
                  }
                  else {
                    g.DrawString((string)nextItem.Data, bodyTextFont, textGrayBrush, rect, format);
                  }

                  yTop += lineHeight + 6;
                  printItems.RemoveAt(0);
                }
                else {
                  yTop = pageBounds.Bottom + 10;
                }
                break;
              case PrintItems.SignatureField: {
                  //Created signature controlls on pages
                  PdfSignatureField f = new PdfSignatureField(doc, new PdfRectangle(new XPoint(480, 33.75), new XPoint(612.2, 62.1)),
                    signatureIndex++);
                  // Every SignatureField item adds its field at the same fixed rectangle on the
                  // first page, not on the current one.
                  doc.Pages[0].Annotations.Add(f);
                  printItems.RemoveAt(0);
                }
                break;
              case PrintItems.Line:
              case PrintItems.SmallLine:
              case PrintItems.IndentedLine:
              case PrintItems.BlueLine:
                XBrush col = textGrayBrush;
                if (nextItem.Type == PrintItems.BlueLine) {
                  col = discoveryBlueBrush;
                }

                //Do a small correction up
                yTop -= 5;
                // String data goes to DrawLine, which wraps it and may leave a remainder; a
                // List<string> is drawn one entry per 12 pt line, each entry removed once drawn,
                // until the list is empty or the page runs out.
                if (nextItem.Data is string) {
                  yTop = DrawLine(g, yTop, pageBounds, nextItem);
                }
                else if (nextItem.Data is List<string>) {
                  while (((List<string>)nextItem.Data).Count > 0 && yTop < pageBounds.Bottom) {
                    string ss = ((List<string>)nextItem.Data)[0];
                    g.DrawString(ss, bodyTextFont, col, xLeft, yTop);

                    yTop += lineHeight;
                    ((List<string>)nextItem.Data).RemoveAt(0);

                    //We can safely remove the entire thing, we've drawn all the lines
                    if (((List<string>)nextItem.Data).Count == 0) {
                      // Removed only when the list is empty, so a list cut off by the page bottom
                      // continues on the next page.
                      printItems.RemoveAt(0);
                    }
                  }

                  // Leaves an 18 pt gap after the block of lines.
                  yTop += 30 - lineHeight;
                }

                break;
              case PrintItems.BoxPlot:
                // A box plot is drawn in one go and removed, with no check on remaining height,
                // and yTop is advanced from its return value.
                yTop = DrawBoxPlot(g, yTop, pageBounds, nextItem);
                printItems.RemoveAt(0);
                break;
              case PrintItems.Table:
                // DrawTable removes drawn rows from every column; the item is done when the first
                // column holds only its header cell.
                yTop = DrawTable(g, yTop, pageBounds, nextItem);
                List<List<string>> data = (List<List<string>>)nextItem.Data;
                if (data.Count == 0 || data[0].Count == 1) //Are we done?
                {
                  printItems.RemoveAt(0);
                }

                // Adds a 28 pt gap after each table part, whether or not it is finished.
                yTop += 40 - lineHeight;
                break;
              case PrintItems.VerticalTable:
                // DrawVerticalTable removes the item itself once every column is emptied.
                yTop = DrawVerticalTable(g, yTop, pageBounds, nextItem);
                yTop += 40 - lineHeight;
                break;
              case PrintItems.Space:
                yTop += lineHeight;
                printItems.RemoveAt(0);
                break;
              case PrintItems.PageBreak:
                // Forces the page break and consumes the item.
                yTop = pageBounds.Bottom + 10;
                printItems.RemoveAt(0);
                break;
              case PrintItems.Image:
                // DrawImage always draws and removes the image; only the header check above can
                // move it to a new page.
                yTop = this.DrawImage(g, yTop, pageBounds, nextItem);
                break;
              case PrintItems.KeyValue:
                // DrawKeyValue removes the item itself once all its pairs are drawn.
                yTop = DrawKeyValue(g, yTop, pageBounds, nextItem);
                break;
              default:
                printItems.RemoveAt(0);
                break;
            }
          }
        }
        catch (Exception ex) {
          // An exception from any step is written to the console and the front item is dropped so
          // the loop cannot stall; the rest of this page stays blank and the next pass starts a
          // new page.
          Console.WriteLine(ex.Message);
          printItems.RemoveAt(0);
        }
      }

      return doc;
    }

    /// <summary>
    /// Wraps a string item to the content width from yTop, one character at a time, and removes
    /// each drawn piece from printItem.Data, so text cut off at the page bottom continues from the
    /// remainder later. SmallLine uses the footnote font and BlueLine the blue brush. IndentedLine
    /// starts its box 20 pt to the right. The result is the y below the text plus an 18 pt gap.
    /// </summary>
    private double DrawLine(XGraphics g, double yTop, XRect pageBounds, PrintItem printItem) {
      XTextFormatter tf = new XTextFormatter(g);
      XBrush col = textGrayBrush;
      XFont font = bodyTextFont;
      XSize measure;
      double fontSize = bodyTextFont.Size;
      double xLeft = pageBounds.Left;
      double lineHeight = 12;

      if (printItem.Type == PrintItems.SmallLine) {
        font = footnoteFont;
      }

      if (printItem.Type == PrintItems.BlueLine) {
        col = discoveryBlueBrush;
      }

      double yTop2 = yTop;

      // Used on one character at a time: it matches a word character and fails on any other, such
      // as a space or punctuation, so the backup below stops just after such a character.
      Regex regex = new Regex("\\b[ ,\\.\\-:;]*");

      XStringFormat format = new XStringFormat();
      format.LineAlignment = XLineAlignment.Near;

      string str = (string)printItem.Data;
      System.Drawing.SizeF size;
      
      //For the justification to be right, the lines can't be split at the same width
      if (printItem.Type == PrintItems.IndentedLine)
        size = new System.Drawing.SizeF((float)pageBounds.Width - 20, (float)(pageBounds.Bottom - yTop2));
      else
        size = new System.Drawing.SizeF((float)pageBounds.Width, (float)(pageBounds.Bottom - yTop2));

      // The box reaches from yTop down to the content bottom; its Height shrinks by 12 pt for each
      // line drawn.
      XRect r;
      if (printItem.Type == PrintItems.IndentedLine)
        r = new XRect((float)(xLeft + 20), (float)yTop2, pageBounds.Width - 20, size.Height);
      else
        r = new XRect(xLeft, yTop2, pageBounds.Width, size.Height);


      if (Math.Floor(r.Bottom) <= pageBounds.Bottom) {
        string s = "";
        int i = 0;

        for (int j = 0; j < str.Length; j++) {
          char c = str[j];
          i++;

          // s holds the current line and is measured again after each added character.
          s += c.ToString();

          measure = g.MeasureString(s, font);

          // A CR or LF ends the line: the text before it is drawn and removed from Data together
          // with the break, and a following CR or LF is skipped too, so CRLF, and also two LFs in
          // a row, count as one break.
          if (c == '\r' || c == '\n') {
            s = s.Substring(0, s.Length - 1);
            g.DrawString(s, font, col, r.Location);

            yTop2 += lineHeight;
            r.Y += lineHeight;
            r.Height -= lineHeight;
            printItem.Data = ((string)printItem.Data).Remove(0, s.Length + 1);

            s = "";

            if (j < (str.Length - 1) && "\r\n".Contains(str[j + 1])) {
              j++;
              printItem.Data = ((string)printItem.Data).Remove(0, 1);
            }
          } //If the current substring is greater than pageBounds.Width, back up to previous European comma, 
            //period, hypen or semi-colon; if none found, use current substring and wrap from the current 
            //character and continue to print if pageBounds.Height is greater than r.Height
          else if (measure.Width > pageBounds.Width) {
            // Example: if s = "abc def" overflows on "f", the loop drops "f", "e" and "d", stops
            // at the space, draws "abc " and the for loop resumes at "d" on the next line.
            while (regex.Match(c.ToString()).Captures.Count > 0 && j > 0) {
              j--; // back up one character
              c = str[j];
              s = s.Substring(0, s.Length - 1);
            }

            g.DrawString(s, font, col, r.Location);
            // Only the drawn characters are removed, so Data always starts at the first undrawn
            // character.
            printItem.Data = ((string)printItem.Data).Remove(0, s.Length);

            s = "";
            yTop2 += lineHeight;
            r.Y += lineHeight; // Moves down to next line
            r.Height -= lineHeight;
          }

          // Stops once less than 12 pt of the box is left; the undrawn tail stays in Data for the
          // next page.
          if (r.Height < lineHeight) {
            break;
          }
        }

        // Draws whatever remains of the last line and removes it from Data.
        if (s.Length > 0) {
          g.DrawString(s, font, col, r.Location);
          yTop2 += lineHeight;
          printItem.Data = ((string)printItem.Data).Remove(0, s.Length);
        }

        //Remove the entire object if we are done
        if (((string)printItem.Data).Trim() == string.Empty) {
          // A remainder of only whitespace counts as finished, and the item leaves the queue.
          printItems.RemoveAt(0);
        }
      }
      else {
        // No room at all: returns a page-break value and leaves the item unchanged.
        yTop2 = pageBounds.Bottom + 10;
      }

      // The 18 pt gap is added in every case, including after a page-break value.
      yTop2 += 30 - lineHeight;

      return yTop2;
    }

    /// <summary>
    /// Draws an image item (a System.Drawing.Image) at the left margin, shrunk to the page width
    /// when wider, with the same scale as the page-break check in ToPDF, and removes the item.
    /// The return value is the y for the next item.
    /// </summary>
    private double DrawImage(XGraphics g, double yTop, XRect pageBounds, PrintItem printItem) {
      // Scale is never below 1, so narrow images keep their pixel size in points; e.g. a 300 pixel
      // wide image on a 515 pt box is drawn 300 pt wide.
      Image i = (Image)printItem.Data;
      var scale = i.Width / pageBounds.Width;

      if (scale < 1) {
        scale = 1;
      }

      using (var ms = new MemoryStream()) {
        // Re-encoded as PNG into memory so XImage can read it from a stream.
        i.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        XImage image = XImage.FromStream(() => ms);
        g.DrawImage(image, pageBounds.Left, yTop, i.Width / scale, i.Height / scale);
        image.Dispose();
      }

      printItems.RemoveAt(0);
      // The next item starts directly below the scaled image, with no extra gap.
      return yTop + i.Height / scale;
    }

    /// <summary>
    /// DrawBoxPlot method creates a Box and Whisker plot.
    /// </summary>
    private double DrawBoxPlot(XGraphics g, double yTop, XRect pageBounds, PrintItem printItem) {
      // Data maps each label to its values. Labels get a column as wide as the widest label plus
      // 20 pt, and the x axis spans the rest. The axis runs 0 to 50 in five ticks, or 0 to 100 in
      // ten when any value exceeds 50, and scaleFor1 is points per unit. With a 400 pt axis and
      // max 30, scaleFor1 = 400 / 5 / 10 = 8, so a value of 25 sits 200 pt into the axis.
      double yPointer = yTop;
      double margin = 20;

      Dictionary<string, List<double>> boxPlotData = (Dictionary<string, List<double>>)printItem.Data;
      // Calculate max value of dataset
      double maxDatasetValue = double.MinValue;
      // Calculate max value of all the labels to set the scale of the graph
      double maxLabelWidth = float.MinValue;
      double lineHeight = 12;


      foreach (string label in boxPlotData.Keys) {
        double width = g.MeasureString(label, bodyTextFont).Width;
        if (width > maxLabelWidth) {
          maxLabelWidth = width;
        }
        if (boxPlotData[label].Max() > maxDatasetValue)
          maxDatasetValue = boxPlotData[label].Max();
      }

      maxLabelWidth += margin;
      double barWidth = pageBounds.Width - maxLabelWidth;
      // Normalizing the scale to 10%
      double numScales = 5;

      if (maxDatasetValue > 50)
        numScales = 10;

      // Scale for the x axis
      double scaleFor10 = barWidth / numScales;
      double scaleFor1 = barWidth / numScales / 10;

      double half = lineHeight / 2;

      double xLeft = pageBounds.Left;

      g.DrawLine(XPens.Black, xLeft, yPointer, pageBounds.Right, yPointer);

      // Calculations end.

      // Visualization
      yPointer += margin;

      foreach (KeyValuePair<string, List<double>> keyValuePair in boxPlotData) {

        string plotLabel = keyValuePair.Key;

        // BoxPlot supplies quartiles, median, whiskers and outliers; every x below is xLeft plus
        // the label column plus value times scaleFor1.
        BoxPlot boxPlot = new BoxPlot(keyValuePair.Value);

        g.DrawString(plotLabel, bodyTextFont, XBrushes.Black, xLeft, yPointer + margin);

        // The box spans the first to the third quartile and is one line (12 pt) tall.
        g.DrawRectangle(XPens.Black,
            xLeft + maxLabelWidth + (boxPlot.FirstQuartile * scaleFor1),
            yPointer + (margin),
            (float)(boxPlot.ThirdQuartile - boxPlot.FirstQuartile) * scaleFor1, lineHeight);

        // Left whisker - Horizontal
        g.DrawLine(XPens.Black,
          xLeft + maxLabelWidth + (boxPlot.LowerWhisker * scaleFor1),
            yPointer + half + (margin),
          xLeft + maxLabelWidth + (boxPlot.FirstQuartile * scaleFor1),
            yPointer + half + (margin));

        // Left whisker - Vertical
        g.DrawLine(XPens.Black,
            xLeft + maxLabelWidth + (boxPlot.LowerWhisker * scaleFor1),
            yPointer + half,
            xLeft + maxLabelWidth + (boxPlot.LowerWhisker * scaleFor1),
            yPointer + half + (2 * margin));


        //Right whisker - Horizontal
        g.DrawLine(XPens.Black,
            xLeft + maxLabelWidth + (boxPlot.ThirdQuartile * scaleFor1),
            yPointer + half + (margin),
            xLeft + maxLabelWidth + (boxPlot.UpperWhisker * scaleFor1),
            yPointer + half + (margin));

        //Right whisker - Vertical
        g.DrawLine(XPens.Black,
            xLeft + maxLabelWidth + (boxPlot.UpperWhisker * scaleFor1),
            yPointer + half,
            xLeft + maxLabelWidth + (boxPlot.UpperWhisker * scaleFor1),
            yPointer + half + (2 * margin));

        // Mean/Median line
        g.DrawLine(XPens.Black,
            xLeft + maxLabelWidth + (boxPlot.Median * scaleFor1),
            yPointer + (margin),
            xLeft + maxLabelWidth + (boxPlot.Median * scaleFor1),
            yPointer + (margin) + lineHeight);

        // Lower Outliers
        foreach (double outlier in boxPlot.LowerOutliers) {
          // Outliers are 3 pt circles shifted 1 pt left so they sit on their value.
          g.DrawEllipse(XPens.Black,
              xLeft + maxLabelWidth + (outlier * scaleFor1) - 1,
              yPointer + (margin) + half,
              3, 3);
        }

        // Upper Outliers
        foreach (double outlier in boxPlot.UpperOutliers) {
          g.DrawEllipse(XPens.Black,
              xLeft + maxLabelWidth + (outlier * scaleFor1) - 1,
              yPointer + (margin) + half,
              3, 3);
        }

        // Each label row takes 44 pt: two line heights plus the margin.
        yPointer += (lineHeight * 2) + margin;

      }

      // The axis line starts at the label column, below the last row.
      g.DrawLine(XPens.Black, xLeft + maxLabelWidth, yPointer, pageBounds.Right, yPointer);

      // Tick labels are centred on their marks and read i * 10, so they always show 0 to 50 or 0
      // to 100 whatever the data range.
      XStringFormat format = new XStringFormat();
      format.Alignment = XStringAlignment.Center;
      // Set scale points
      for (int i = 0; i <= numScales; i++) {
        // Vertical scale marker lines
        g.DrawLine(XPens.Black, xLeft + maxLabelWidth + (i * scaleFor10), yPointer,
            xLeft + maxLabelWidth + (i * scaleFor10), yPointer + margin);

        // Percentage CV reference values 
        g.DrawString((i * 10).ToString(), bodyTextFont, XBrushes.Black, xLeft + maxLabelWidth + (i * scaleFor10), yPointer + margin * 2, format);
      }

      format = new XStringFormat();
      format.Alignment = XStringAlignment.Far;
      // Right-aligned so the axis caption ends 40 pt left of the axis start.
      g.DrawString("%CV", bodyTextFont, XBrushes.Black, xLeft + maxLabelWidth - margin * 2, yPointer + margin * 2, format);

      yPointer += lineHeight + (margin * 2);

      g.DrawLine(XPens.Black, xLeft, yPointer, pageBounds.Right, yPointer);

      // Returns the y of the closing line, with no extra gap.
      return yPointer;
    }

    /// <summary>
    /// Draws key/value pairs in two columns: keys at the left, values starting after the widest key
    /// plus 10 pt. Multi-line values are split on \n with \r removed, one 12 pt line each. Drawing
    /// needs 100 pt free to start, otherwise it returns a page-break value and leaves the item.
    /// TableEdges flags choose which borders are drawn around and between rows.
    /// </summary>
    private double DrawKeyValue(XGraphics g, double yTop, XRect pageBounds, PrintItem printItem)
    {
      double yTop2 = yTop;
      var data = (List<KeyValuePair<string, string>>)printItem.Data;
      double leftSize = 0;
      double rightSize = 0;
      double lineHeight = 12;
      double xLeft = pageBounds.Left;

      if (yTop2 + 100 > pageBounds.Bottom) {
        yTop2 = pageBounds.Bottom + 10;
        return yTop2;
      }

      foreach (var keyvalue in data) {
        var ss = g.MeasureString(keyvalue.Key, bodyTextFont);
        var width = ss.Width;

        if (width > leftSize) {
          leftSize = width;
        }

        if (keyvalue.Value != null) {
          ss = g.MeasureString(keyvalue.Value, bodyTextFont);
          width = ss.Width;

          if (width > rightSize) {
            rightSize = width;
          }
        }
      }

      leftSize += 10; //X padding
      rightSize += 10;

      if ((printItem.TableEdges & TableEdges.Above) == TableEdges.Above) {
        g.DrawLine(textBlackPen, pageBounds.Left, yTop2 - lineHeight + 2, pageBounds.Left + leftSize + rightSize, yTop2 - lineHeight + 2);
      }

      // Pairs are drawn and removed from the front; a pair whose lines would pass 12 pt above the
      // bottom stays for the next page.
      while (data.Count > 0) {
        var item = data[0];
        xLeft = pageBounds.Left + 2;

        // An entry with a null value is removed without being drawn.
        if (item.Value == null) {
          data.RemoveAt(0);
        }
        else {
          var list = item.Value.Split('\n').ToList();

          if (yTop2 + (list.Count * lineHeight) > (pageBounds.Bottom - lineHeight)) {
            //Not enough space on this page, just skip and do it on the next one
            break;
          }

          //We found a line that fits
          g.DrawString(item.Key, bodyTextFont, textGrayBrush, xLeft, yTop2);

          if ((printItem.TableEdges & TableEdges.Horizontal) == TableEdges.Horizontal) {
            g.DrawLine(textBlackPen, pageBounds.Left + leftSize, yTop2 - lineHeight + 2, pageBounds.Left + leftSize, yTop2 + 2);
          }

          xLeft += leftSize;

          string s = list[0].Replace("\r", "");
          while (list.Count > 0) {
            s = list[0].Replace("\r", "");

            if (s.Length > 0) {
              g.DrawString(s, bodyTextFont, textGrayBrush, xLeft, yTop2);
            }

            yTop2 += lineHeight;
            list.RemoveAt(0);
          }

          // Net advance per pair is its line count times 12 plus 6: the last line's 12 pt is taken
          // back here and the 18 pt below is added.
          yTop2 -= lineHeight;

          if (list.Count == 0) {
            data.Remove(item);
          }
        }

        if ((printItem.TableEdges & TableEdges.Right) == TableEdges.Right) {
          g.DrawLine(textBlackPen, pageBounds.Left + leftSize + rightSize, yTop2 - lineHeight + 2, pageBounds.Left + leftSize + rightSize, yTop2 + 2);
        }

        if ((printItem.TableEdges & TableEdges.Left) == TableEdges.Left) {
          g.DrawLine(textBlackPen, pageBounds.Left, yTop2 - lineHeight + 2, pageBounds.Left, yTop2 + 2);
        }

        yTop2 += lineHeight + 6;

        if ((printItem.TableEdges & TableEdges.Horizontal) == TableEdges.Horizontal) {
          g.DrawLine(textBlackPen, pageBounds.Left, yTop2 - lineHeight + 2, pageBounds.Left + leftSize + rightSize, yTop2 - lineHeight + 2);
        }

        // Ends the page's part once less than 24 pt remains.
        if (yTop2 > (pageBounds.Bottom - (2 * lineHeight))) {
          break;
        }
      }

      if ((printItem.TableEdges & TableEdges.Below) == TableEdges.Below) {
        g.DrawLine(textBlackPen, pageBounds.Left, yTop2 - lineHeight + 2, pageBounds.Left + leftSize + rightSize, yTop2 - lineHeight + 2);
      }

      // The item leaves the queue only when every pair has been drawn.
      if (data.Count == 0) {
        printItems.RemoveAt(0);
      }

      xLeft = pageBounds.Left;
      return yTop2;
    }

    /// <summary>
    /// Draws a table whose Data is a list of columns: each inner list holds the header cell at
    /// index 0 and the body cells after it. Body rows are drawn from index 1 and removed as they
    /// go. A table that runs past the page keeps its remaining rows and is drawn again, header band
    /// included, on the next page. It needs 60 pt (five lines) free, otherwise it returns a
    /// page-break value without drawing.
    /// </summary>
    private double DrawTable(XGraphics g, double yTop, XRect pageBounds, PrintItem printItem) {
      List<List<string>> data;
      XRect r;
      int i = 0;
      double yTop2 = yTop;
      double lineHeight = 12;
      double cornerSize = 10;
      double leftSize = 0;
      double xLeft = pageBounds.Left;
      double rightSize = 0; // This will not be used unless there are only 2 columns

      if (yTop + (5 * lineHeight) > pageBounds.Bottom) {
        yTop = pageBounds.Bottom + 10;
        return yTop;
      }

      XStringFormat format = new XStringFormat();
      format.Alignment = XStringAlignment.Near;
      data = (List<List<string>>)printItem.Data;
      double maxHeight = double.MinValue; // Set height for table cells based on max multi-line string height in any header cell

      // The band height comes from the tallest header (lines * 12 + 6, plus 12 when a table title
      // is set), e.g. 30 for a two-line header or 42 with a title; leftSize takes only the first
      // column's header width.
      foreach (List<string> l in data)

      {
        XSize measure = g.MeasureString(l[0], tableHeaderFont);
        double width = System.Math.Round(measure.Width, 0) + cornerSize;
        double height = System.Math.Round(lineHeight * l[0].Split('\n').Length, 0) + 6;
        if (printItem.TableHeader != null && printItem.TableHeader.Length > 0)
          height += lineHeight;

        if (height > maxHeight)
          maxHeight = height;

        if (leftSize == 0) {
          leftSize = width;
        }
      }

      foreach (string str in data[0]) {
        XSize measure = g.MeasureString(str, tableBodyFont);
        double width = System.Math.Round(measure.Width, 0) + cornerSize;

        if (width > leftSize) {
          leftSize = width;
        }
      }

      // The first column widens to its widest body cell plus 10 pt padding, capped at 220 pt.
      if (leftSize > 220)
        leftSize = 220;

      // The remaining width is split evenly: with a 515 pt box, leftSize 115 and three columns,
      // rightSize = 400 / 2 = 200.
      rightSize = (pageBounds.Width - leftSize) / (data.Count - 1);

      g.DrawRectangle(focusBlueBrush, pageBounds.Left, yTop, pageBounds.Width, maxHeight);

      //Add table title if present
      if (!string.IsNullOrEmpty(printItem.TableHeader)) {
        XSize measure2 = g.MeasureString(printItem.TableHeader, tableHeaderFont);
        double hdrwidth = measure2.Width;

        // The title is centred over the columns to the right of the first.
        xLeft = pageBounds.Left + leftSize + (((pageBounds.Width - hdrwidth - leftSize) / 2));
        g.DrawString(printItem.TableHeader, tableHeaderFont, textBlackBrush, xLeft + 10, yTop + lineHeight);
        xLeft = pageBounds.Left;
      }

      //Set right column width(s) to wraptext width for each column if smaller than autowidth. 
      //This will not be used unless there are only two columns.
      double[] rightWidths = new double[data.Count - 1];
      // Finds each right column's widest body cell, plus 10 pt padding; null cells count as empty.
      for (int j = 1; j < data.Count; j++) {
        foreach (string str in data[j]) {
          XSize measure = g.MeasureString(str ?? "", tableBodyFont);
          double width = System.Math.Round(measure.Width, 0) + cornerSize;

          if (width > rightWidths[j - 1]) {
            rightWidths[j - 1] = width;
          }
        }
      }

      // Example with rightSize 200 and widths 250 and 80 (sum 330, within 400): max is above
      // rightSize, so rightSize becomes 200 - 50 / 2 = 175, the widest column keeps 250 and the
      // other gets 175; otherwise every right column gets the uniform rightSize.
      double sum = rightWidths.Sum();
      double max = rightWidths.Length > 0 ? rightWidths.Max() : 0;

      //If not too wide, cell width is max width required by cell wraptext for all right columns
      //So, cell width is not smaller than rightsize. Also, sum of cell widths is not greater than 
      //the width available, but only if there are only two columns.
      //This helps the case where there's too much wraptext in one column, but it doesn't look 
      //ridiculous if there are over two columns also.
      if ((max > rightSize) && (sum <= (pageBounds.Width - leftSize)) && (data.Count > 1)) {
        //Recalculate rightSize
        rightSize -= (max - rightSize) / (data.Count - 1);

        //Set right column widths to rightsize if smaller than rightsize
        for (int k = 0; k < data.Count - 1; k++) {
          if (rightWidths[k] < max) {
            rightWidths[k] = rightSize;
          }
        }
      }
      else {//Revert to uniform rightSize for all right columns
        for (int j = 0; j < rightWidths.Length; j++) {
          rightWidths[j] = rightSize;
        }
      }

      // Header cells are drawn one per column, left to right, split on \n into 12 pt lines; yTop
      // is recomputed per column, ending at yTop2 + maxHeight plus 12 for each title line beyond
      // the first.
      foreach (List<string> l in data) {
        format.Alignment = XStringAlignment.Near;
        yTop = yTop2;

        if (!string.IsNullOrEmpty(printItem.TableHeader)) {
          yTop += lineHeight * (printItem.TableHeader.Count(ch => ch == '\n') + 1);
        }

        string s = l[0];

        if (i == 0) {
          r = new XRect(xLeft + 5, yTop + 4, leftSize, lineHeight * 3);
        }
        else {
          r = new XRect(xLeft + 5, yTop + 4, rightWidths[i - 1], lineHeight * 3);
        }

        foreach (string str in s.Split('\n')) {
          g.DrawString(str, tableHeaderFont, textBlackBrush, r, format);
          r.Y += lineHeight;
        }

        if (!string.IsNullOrEmpty(printItem.TableHeader)) {
          yTop -= lineHeight;
        }

        yTop += maxHeight;

        if (i > 0) {
          xLeft += rightWidths[i - 1];
        }
        else {
          xLeft += leftSize;
        }
        i++;
      }

      yTop += 4;
      // Kept across rows and never reset, so each row advances by the tallest row drawn so far on
      // this page.
      double maxTopOfNextCell = 0;

      // Each pass draws and removes the cell at index 1 of every column; it stops when the first
      // column holds only its header or less than 36 pt is left.
      while (data[0].Count > 1 && yTop < (pageBounds.Bottom - (3 * lineHeight))) {
        i = 0;
        xLeft = pageBounds.Left;

        foreach (List<string> l in data) {
          string s = l[1];
          format.Alignment = XStringAlignment.Near;
          List<string> headers;

          if (i == 0) {
            // Cells are wrapped by SplitStringToWidth to the column width and drawn with 16 pt
            // between wrapped lines.
            headers = SplitStringToWidth(s, leftSize, cornerSize, g, format);
            r = new XRect(xLeft + 5, yTop, leftSize, lineHeight);
          }
          else {
            headers = SplitStringToWidth(s, rightWidths[i - 1], cornerSize, g, format);
            r = new XRect(xLeft + 5, yTop, rightWidths[i - 1], lineHeight);
          }

          foreach (string str in headers) {
            g.DrawString(str, tableBodyFont, textGrayBrush, r, format);
            r.Y += lineHeight + 4;
          }

          // Row height is wrapped lines * 16 + 4, e.g. 36 for a two-line cell.
          double nextTopOfNextCell = (lineHeight + 4) * headers.Count; //How much the next cell takes up, which is preferrable to lineHeight
          if (maxTopOfNextCell < nextTopOfNextCell + 4)
            maxTopOfNextCell = nextTopOfNextCell + 4;

          l.RemoveAt(1);

          if (i > 0) {
            xLeft += rightWidths[i - 1];
          }
          else {
            xLeft += leftSize;
          }
          i++;
        }

        yTop += maxTopOfNextCell;
      }

      xLeft = pageBounds.Left;

      return yTop;
    }

    /// <summary>
    /// Draws a column-major table whose headers after the first are written at a slant above narrow
    /// columns. Each column is filled top to bottom from the same starting y, and cells are removed
    /// as drawn until 36 pt above the bottom. Cells that do not fit continue on the next page, and
    /// the item is removed here once the first column holds only its header.
    /// </summary>
    private double DrawVerticalTable(XGraphics g, double yTop, XRect pageBounds, PrintItem printItem)
    {
      double yTop2 = yTop;
      double lineHeight = 12;
      double cornerSize = 10;
      double leftSize = 0;
      double xLeft = pageBounds.Left;
      double rightSize = 0;

      var data = (List<List<string>>)printItem.Data;
      double maxHeight = double.MinValue;

      // The slanted headers need room of about 0.707 times their width, plus 12 pt below; e.g. a
      // 100 pt wide header needs about 82.7 pt.
      for (int i = 1; i < data.Count; i++) {
        string str = data[i][0];
        XSize measure = g.MeasureString(str, tableHeaderFont);
        double width = measure.Width * 0.70710671812;

        if (width > maxHeight) {
          maxHeight = width;
        }
      }

      maxHeight += lineHeight;

      // The first column is as wide as its widest cell, measured in the header font.
      foreach (string str in data[0]) {
        XSize measure = g.MeasureString(str, tableHeaderFont);
        if (measure.Width > leftSize) {
          leftSize = measure.Width;
        }
      }

      // Needs the header room plus 24 pt, otherwise a page-break value is returned and nothing is
      // drawn.
      if (yTop2 + (maxHeight + (2 * lineHeight)) > pageBounds.Bottom) {
        yTop2 = pageBounds.Bottom + 10;
        return yTop2;
      }

      // Every column after the first is 24 pt wide, plus the 4 pt gap from cornerSize - 6.
      rightSize = lineHeight * 2;
      xLeft = pageBounds.Left + cornerSize - 6;

      // The band sits under the slanted headers, at the row of the first column's header.
      g.DrawRectangle(focusBlueBrush, pageBounds.Left, yTop2 + maxHeight - lineHeight, pageBounds.Width, lineHeight + 4);

      if (!string.IsNullOrEmpty(printItem.TableHeader)) {
        float measure2 = (float)g.MeasureString(printItem.TableHeader, tableHeaderFont).Width;

        // The title is centred over the width to the right of a 24 pt offset.
        xLeft = 4 + pageBounds.Left + rightSize + (((pageBounds.Width - rightSize - measure2)) / 2);
        g.DrawString(printItem.TableHeader, tableHeaderFont, textBlackBrush, xLeft, yTop);
        xLeft = pageBounds.Left + cornerSize - 6;
      }

      for (int i = 0; i < data.Count; i++) {
        List<string> l = data[i];

        yTop2 = yTop;

        string str = l[0];

        if (i == 0) {
          g.DrawString(str, tableHeaderFont, textBlackBrush, xLeft + cornerSize - 6, yTop2 + maxHeight);
        }
        else {
          var pivotX = (xLeft + cornerSize - 6);
          var pivotY = (yTop2 + maxHeight - lineHeight - cornerSize + 6);
          // Rotates about the header's start point, then undoes the rotation and translation in
          // reverse order so later drawing uses the normal frame.
          g.TranslateTransform(pivotX, pivotY);
          g.RotateTransform(315);
          g.DrawString(str, tableHeaderFont, textGrayBrush, 0, 0);
          g.RotateTransform(-315);
          g.TranslateTransform(-pivotX, -pivotY);
        }

        // Body cells start below the header room.
        yTop2 += maxHeight + cornerSize - 6;

        while (l.Count > 1 && yTop2 < pageBounds.Bottom - (3 * lineHeight)) {
          str = l[1];
          g.DrawString(str, tableBodyFont, textGrayBrush, xLeft, yTop2 + lineHeight);
          yTop2 += lineHeight;
          l.RemoveAt(1);
        }

        if (i == 0) {
          xLeft += leftSize + cornerSize - 6;
        }
        else {
          xLeft += rightSize + cornerSize - 6;
        }
      }

      if (data.Count == 0 || data[0].Count == 1) //Are we done?
      {
        printItems.RemoveAt(0);
      }

      xLeft = pageBounds.Left;
      return yTop2;
    }

    /// <summary>
    /// Draws a fixed cover layout on the current page. It places coloured title bands, embedded
    /// logo images, an optional logo at the lower right, and label/value rows from the item's
    /// Dictionary. The first plate's panel type chooses the subtitle and the band image. Positions
    /// are absolute points except the logo corner and the left text column. The returned page-break
    /// y is not used by ToPDF, which sets its own.
    /// </summary>
    private double CreateCoverPage(PdfPage page, XRect pageBounds, XGraphics g, PrintItem printItem) {
      var data = (Dictionary<string, string>)printItem.Data;
      XStringFormat format = new XStringFormat();
      format.Alignment = XStringAlignment.Center;
      format.LineAlignment = XLineAlignment.Near;
      double xLeft = pageBounds.X;
      string title = "Analysis Report";

      //First page for all reports

      double yTop = pageBounds.Top + 75;
      XImage image;

      // The images come from resources embedded in the executing assembly, looked up by manifest
      // name.
      using (var fs = Assembly.GetExecutingAssembly().GetManifestResourceStream("PrilaLix.Resources.coa_logo.png")) 
        {
        image = XImage.FromStream(() => fs);
      }

      image.Interpolate = false;

      g.DrawRectangle(discoveryBlueBrush, 0, 0, page.Width, 242);
      g.DrawRectangle(focusBlueBrush, 0, 242, page.Width, 206);
      g.DrawString(title, coverPageTitle1Font, XBrushes.White, 35, 162);

      // The header, or the default, stays the subtitle only for panel types not listed below; the
      // listed ones override it.
      title = printItem.Header ?? "Lorlemex® Target 96";
      switch (project.Plates[0].Panel.PanelType) {
        case PanelType.Target48:
          title = "Lorlemex® Target 48";
          break;
        case PanelType.Focus:
          title = "Lorlemex® Focus";
          break;
        case PanelType.Flex:
          title = "Lorlemex® Flex";
          break;
        case PanelType.FlexFootprint:
          title = "Lorlemex® FlexFootprint";
          break;
      }

      g.DrawString(title, coverPageTitle2Font, XBrushes.Black, 143, 362);
      g.DrawImage(image, 35, 17, 145, 40);
      image.Dispose();

      if (project.Plates[0].Panel.PanelType == PanelType.Focus) {
        using (var fs = Assembly.GetExecutingAssembly().GetManifestResourceStream("PrilaLix.Resources.coa_focus.png")) 
        {
          image = XImage.FromStream(() => fs);
        }
      }
      else {
        using (var fs = Assembly.GetExecutingAssembly().GetManifestResourceStream("PrilaLix.Resources.coa_target.png")) 
          {
          image = XImage.FromStream(() => fs);
        }
      }

      image.Interpolate = false;
      g.DrawImage(image, 35, 287, 85, 111);
      image.Dispose();

      // A logo file next to the assembly takes precedence over CustomLogoPath; both sit at the
      // lower right inside pageBounds' margins, and any loading error is ignored so the cover is
      // still drawn.
      try {
        FileInfo fi = new FileInfo(Assembly.GetExecutingAssembly().Location);
        if (new FileInfo(Path.Combine(fi.DirectoryName, "Lab_Logo.png")).Exists) {
          XImage logo = XImage.FromFile(Path.Combine(fi.DirectoryName, "Lab_Logo.png"));
          logo.Interpolate = false;
          g.DrawImage(logo, page.Width.Point - logo.PointWidth - pageBounds.Left, page.Height.Point - logo.PointHeight - pageBounds.Top);
          logo.Dispose();
        }
        else if (!string.IsNullOrWhiteSpace(CustomLogoPath) && File.Exists(CustomLogoPath)) {
          XImage logo = XImage.FromFile(CustomLogoPath);
          logo.Interpolate = false;
          g.DrawImage(logo, page.Width.Point - logo.PointWidth - pageBounds.Left, page.Height.Point - logo.PointHeight - pageBounds.Top);
          logo.Dispose();
        }
      }
      catch {
      }

      // Details start at 478 pt, with labels in the left column, values at the page's horizontal
      // middle and 30 pt per row.
      yTop = 478;
      double xRight = page.Width.Point / 2;
      title = ProjectTypeName.ToUpper() + " NAME";

      g.DrawString(title, coverPageTextFont, textGrayBrush, xLeft, yTop);

      // data must hold every key read below, because the Dictionary indexer throws
      // KeyNotFoundException for a missing one; ToPDF's catch then drops the cover item.
      if (data["PROJECT"] != null) {
        g.DrawString(data["PROJECT"], coverPageTextFont, textGrayBrush, xRight, yTop);
      }

      yTop += 30;
      title = "ISSUE DATE";

      g.DrawString(title, coverPageTextFont, textGrayBrush, xLeft, yTop);
      // The issue date is today's date in the current culture's short format.
      g.DrawString(DateTime.Now.ToShortDateString(), coverPageTextFont, textGrayBrush, xRight, yTop);
      yTop += 30;
      

      title = "CUSTOMER";

      var tSize = g.MeasureString(title, coverPageTextFont);

      var data1 = data["CUSTOMER"]; 
      var data2 = data["CUSTOMER_MAIL"];
      
      // A contact block appears when either name or mail is set; each present value takes its own
      // 30 pt row, and the label sits on the first.
      if (!string.IsNullOrEmpty(data1) || !string.IsNullOrEmpty(data2)) {
        
        g.DrawString(title, coverPageTextFont, textGrayBrush, xLeft, yTop);

        if (!string.IsNullOrEmpty(data1)) {
          g.DrawString(data1, coverPageTextFont, textGrayBrush, xRight, yTop);
          yTop += 30;
        }

        if (!string.IsNullOrEmpty(data2)) {
          g.DrawString(data2, coverPageTextFont, textGrayBrush, xRight, yTop);
          yTop += 30;
        }
      }

      title = "BUSINESS DEVELOPMENT MANAGER";

      data1 = data["BDM"]; 
      data2 = data["BDM_MAIL"];
      
      if (!string.IsNullOrEmpty(data1) || !string.IsNullOrEmpty(data2)) {
        
        g.DrawString(title, coverPageTextFont, textGrayBrush, xLeft, yTop);

        if (!string.IsNullOrEmpty(data1)) {
          g.DrawString(data1, coverPageTextFont, textGrayBrush, xRight, yTop);
          yTop += 30;
        }

        if (!string.IsNullOrEmpty(data2)) {
          g.DrawString(data2, coverPageTextFont, textGrayBrush, xRight, yTop);
          yTop += 30;
        }
      }

      title = "ANALYSIS LAB";

      data1 = data["LAB"];
      data2 = data["LAB_MAIL"];

      if (!string.IsNullOrEmpty(data1) || !string.IsNullOrEmpty(data2)) {
        
        g.DrawString(title, coverPageTextFont, textGrayBrush, xLeft, yTop);

        if (!string.IsNullOrEmpty(data1)) {
          g.DrawString(data1, coverPageTextFont, textGrayBrush, xRight, yTop);
          yTop += 30;
        }

        if (!string.IsNullOrEmpty(data2)) {
          g.DrawString(data2, coverPageTextFont, textGrayBrush, xRight, yTop);
          yTop += 30;
        }
      }

      title = "QC PERFORMED BY";

      data1 = data["PERFORMED_BY"];

      if (!string.IsNullOrEmpty(data1)) {
        g.DrawString(title, coverPageTextFont, textGrayBrush, xLeft, yTop);
        yTop += 12;

        // The 100 x 20 pt signature field uses page height minus yTop because PDF coordinates run
        // up from the bottom while XGraphics runs down from the top; the line drawn below marks
        // it, and the name goes 14 pt under.
        PdfSignatureField f1 = new PdfSignatureField(page.Owner, new PdfRectangle(new XPoint(xRight, page.Height.Point - yTop), new XSize(100, 20)), signatureIndex++);
        page.Annotations.Add(f1);

        g.DrawLine(textGrayPen, xRight, yTop, xRight + 105, yTop);
        yTop += 14;
        g.DrawString(data1, coverPageTextFont, textGrayBrush, xRight, yTop);
        yTop += 30;
      }

      title = "REVIEWER";

      data1 = data["REVIEWER"];

      if (!string.IsNullOrEmpty(data1)) {
          g.DrawString(title, coverPageTextFont, textGrayBrush, xLeft, yTop);
          yTop += 12;

          // Same layout as the field above, and it also takes the next signatureIndex value.
          PdfSignatureField f1 = new PdfSignatureField(page.Owner,
              new PdfRectangle(new XPoint(xRight, page.Height.Point - yTop), new XSize(100, 20)),
              signatureIndex++);

          page.Annotations.Add(f1);
          g.DrawLine(textGrayPen, xRight, yTop, xRight + 105, yTop);
          yTop += 14;
          g.DrawString(data1, coverPageTextFont, textGrayBrush, xRight, yTop);
          yTop += 30;
      }

      string url = "www.vendor.example";

      // Footer line at the left margin, 40 pt above the page bottom.
      g.DrawString(url, footerLinkFont, targetGreenBrush, 35, page.Height.Point - 40);

      return pageBounds.Bottom + 10;
    }

    //This function is called on a per-line basis and needs a stateful XGraphics and XStringFormat
    private List<string> SplitStringToWidth(string str, double width, double spacing, XGraphics g, XStringFormat sf) {
      // Greedy split: characters are cut from the end of the remaining text until the piece plus
      // spacing fits the width, so words can break anywhere, and a null cell gives one empty line.
      // With width 60 and spacing 10, a piece is accepted once its rounded width is 50 pt or less.
      List<string> strList = new List<string>();
      string s = str;

      if (str == null) {
        strList.Add("");
        return strList;
      }

      while (s.Length > 0) {
        string t = s;

        // At least one character is always kept, so the outer loop always advances.
        while (t.Length > 1 && System.Math.Round(g.MeasureString(t, tableBodyFont, sf).Width, 0) + spacing > width) {
          t = t.Substring(0, t.Length - 1);
        }

        strList.Add(t);
        s = s.Remove(0, t.Length);
      }

      return strList;
    }
  }
}
