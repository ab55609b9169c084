using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Annotations;

namespace PrilaLix
{
  /// <summary>
  /// An empty signature form field: a widget annotation of field type /Sig named
  /// "Signature{index}", listed in the document's AcroForm so that readers offer it for signing.
  /// The caller adds it to a page's Annotations.
  /// </summary>
  public class PdfSignatureField : PdfAnnotation
  {
    public PdfSignatureField(PdfDocument document, PdfRectangle rect, int index) : base(document) {
      Elements.SetName(Keys.Subtype, "/Widget");
      Elements.SetName("/FT", "/Sig");
      Elements.SetString("/T", "Signature" + index);
      Rectangle = rect;
      Flags = PdfAnnotationFlags.Print;

      // The field must be indirect to be listed in /AcroForm /Fields; the page's Annotations.Add
      // then refers to the same object.
      document.Internals.AddObject(this);
      PdfDictionary acroForm = document.Internals.Catalog.Elements.GetDictionary("/AcroForm");
      if (acroForm == null) {
        acroForm = new PdfDictionary(document);
        acroForm.Elements["/Fields"] = new PdfArray(document);
        acroForm.Elements.SetInteger("/SigFlags", 1);
        document.Internals.Catalog.Elements["/AcroForm"] = acroForm;
      }

      acroForm.Elements.GetArray("/Fields").Elements.Add(this);
    }
  }
}
