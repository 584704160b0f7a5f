/*
 * Fills a PDF form template with report data and writes the result as new pages through the export
 * package's writer. Initialize loads the template, reads its field list, blanks the editable
 * fields, flattens the form in memory and imports each flattened page. GetFieldData matches one
 * mapped field to a form field and records its position, font, colours and options. RenderPage
 * draws one flattened page, then either rebuilds editable fields as live form fields or paints
 * fixed values straight onto the page. Finalize renders every page only if no page was rendered
 * before it.
 */
using System;
using System.IO;
using QuaneVo.Api.Common;
using Utilities = QuaneVo.Api.Common.Utilities;
using QuaneVo.Api.Export;
using QuaneVo.Api.Reports;
using QuaneVo.Api.ReportMgmt;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Xml;
using iTextSharp.text.xml.xmp;

namespace QuaneVo.Api.Export
{
    public class PdfMerger : BaseMerger
    {
        /// <summary>
        /// Unflattened template; its field list and page count are read here, while the output
        /// pages come from templateReader.
        /// </summary>
        PdfReader reader;
        /// <summary>
        /// Fields of the unflattened template, kept so RenderPage can copy each original field's
        /// appearance into the fields it rebuilds.
        /// </summary>
        AcroFields acroFields;
        /// <summary>
        /// Writes the flattened copy of the template into an in-memory stream; it is closed inside
        /// Initialize, so edits through it only count until then.
        /// </summary>
        PdfStamper stamper;
        /// <summary>
        /// Resolves field keys to XFA dataset names when the template holds XFA data.
        /// </summary>
        XfaForm xfa;
        /// <summary>
        /// Reads the flattened bytes produced by the stamper; its pages are the backgrounds drawn
        /// by RenderPage.
        /// </summary>
        PdfReader templateReader;
        /// <summary>
        /// One imported page per flattened template page, indexed from 0, while iText page numbers
        /// start at 1.
        /// </summary>
        PdfTemplate[] pageTemplates;
        protected PdfExportPackage exportPackage;

        #region PdfMerger
        public PdfMerger(PageInfo pageInfo)
            : base(pageInfo)
        {
        }
        #endregion

        #region Initialize
        /// <summary>
        /// Get the template and stage it to be written upon
        /// </summary>
        /// <returns></returns>
        protected override void Initialize(BaseExportPackage package)
        {
            // The cast throws unless the package is a PdfExportPackage.
            exportPackage = (PdfExportPackage)package;
            // Registers the usual system font folders, so FontFactory.GetFont in GetFieldData can
            // resolve font names read from the form.
            iTextSharp.text.FontFactory.RegisterDirectories();

            // A null template name selects the report's own template in GetReportTemplate.
            reader = GetReportTemplate(pageInfo, null);

            acroFields = reader.AcroFields;

            var stampStream = new MemoryStream();
            // The stamper writes into stampStream, which is read back only after Close below.
            stamper = new PdfStamper(reader, stampStream);
            xfa = new XfaForm(reader);

            // Build the mapped columns collection
            ReportPdfMapCollection fields = ExtractFields(pageInfo, reader);

            // Receives the field maps from ExtractFields; RenderPage later reads the inherited
            // fieldDataArray and pageData.
            InitializeData(fields);

            // Flattening turns every field into fixed page content, so the values of editable
            // fields are cleared below and redrawn as live fields in RenderPage.
            stamper.FormFlattening = true;
            foreach (PdfMap pdfMap in fields)
            {
                if (pdfMap.AllowEdit)
                {
                    // A CellId of -1 keeps the value already present in the template, read here
                    // before it is cleared.
                    if (pdfMap.CellId == -1)
                    {
                        pdfMap.CellValue = stamper.AcroFields.GetField(pdfMap.FieldName);
                    }
                    stamper.AcroFields.SetField(pdfMap.FieldName, "");
                }
            }

            // Closing the stamper writes the flattened document; field changes after this point no
            // longer reach stampStream.
            stamper.Close();


            // The package is opened before pages are imported, since the import goes through its
            // writer.
            exportPackage.Open();
            templateReader = new PdfReader(stampStream.ToArray());

            // Prepare the pages of the template as PdfTemplate objects.
            pageTemplates = new PdfTemplate[templateReader.NumberOfPages];
            for (int i = 0; i < templateReader.NumberOfPages; i++)
            {
                // Page numbers passed to iText start at 1, so index i imports page i + 1.
                pageTemplates[i] = exportPackage.Writer.GetImportedPage(templateReader, i + 1);
            }

            // A print export makes the PDF open the print dialog when viewed.
            if (pageInfo.Report.ExportType == wrExportType.Print)
            {
                PdfWriter writer = exportPackage.Writer;
                PdfAction action = new PdfAction(PdfAction.PRINTDIALOG);
                writer.SetOpenAction(action);
            }

        }
        #endregion

        #region Finalize
        /// <summary>
        /// Close the stream and export if an exception did not occur.
        /// </summary>
        /// <param name="exceptionThrown"></param>
        protected override void Finalize(bool exceptionThrown)
        {
            // After a failure nothing more is drawn.
            if (exceptionThrown)
            {
                return;
            }

            // pageRendered is set by RenderPage, so this fallback renders every template page only
            // when no page was rendered before Finalize.
            if (!this.pageRendered)
            {
                for (int i = 0; i < pageTemplates.Length; i++)
                {
                    RenderPage(i);
                }
            }
        }
        #endregion

        #region GetPageCount
        /// <summary>
        /// Initial call for the number of pages that will be generated
        /// </summary>
        /// <returns></returns>
        protected override int GetPageCount()
        {
            // Counts the unflattened template's pages; pageTemplates is sized from the flattened
            // copy made from this same reader.
            return reader.NumberOfPages;
        }
        #endregion

        #region GetReportTemplate
        /// <summary>
        /// Load the PDF form or XFA form template
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <param name="templateName"></param>
        /// <returns></returns>
        static PdfReader GetReportTemplate(PageInfo pageInfo, string templateName)
        {
            // A template name loads that named template from report management; GetFields takes
            // this route.
            if (templateName != null)
            {
                return new PdfReader(ReportMgmtBase.GetObject(pageInfo, null).GetTemplate(templateName));
            }
            else if (string.IsNullOrEmpty(pageInfo.Report.EmbeddedPdfTemplate))
            {
                // When the report has no embedded template, its PdfTemplate value is treated as a
                // template name.
                return new PdfReader(ReportMgmtBase.GetObject(pageInfo, null).GetTemplate(pageInfo.Report.PdfTemplate));
            }
            else
            { //PDF Template embedded
                // Otherwise the report's PdfTemplate value is decoded as base64 bytes.
                return new PdfReader(Base64Encoding.Decode(pageInfo.Report.PdfTemplate));
            }
        }
        #endregion

        #region GetFieldData
        /// <summary>
        /// Scans every form field and returns data for the first one whose resolved name equals the
        /// map's field name and whose type is supported, or null when none matches.
        /// </summary>
        protected override FieldData GetFieldData(PdfMap pdfMap)
        {
            foreach (string formFieldKey in acroFields.Fields.Keys)
            {
                int fieldType = acroFields.GetFieldType(formFieldKey);

                if (GetFieldName(xfa, formFieldKey) == pdfMap.FieldName && IsValidFieldType(fieldType))
                {
                    PdfFieldData pfd = new PdfFieldData();
                    pfd.pdfMap = pdfMap;
                    // iText returns five floats per widget, being page number, then left, bottom,
                    // right and top; for example [2, 10, 20, 110, 40] gives pageIdx 1 and one
                    // rectangle from (10, 20) to (110, 40).
                    float[] rectangles = acroFields.GetFieldPositions(formFieldKey);
                    // Only the first widget's page is kept and turned into a 0-based index; the
                    // rectangles of all widgets are kept.
                    pfd.pageIdx = (int)rectangles[0] - 1;
                    pfd.rectangles = new Rectangle[rectangles.Length / 5];
                    for (int i = 0; i < rectangles.Length / 5; i++)
                    {
                        pfd.rectangles[i] = new Rectangle(rectangles[i * 5 + 1], rectangles[i * 5 + 2], rectangles[i * 5 + 3], rectangles[i * 5 + 4]);
                    }

                    BaseField field = GetAcroField(acroFields, formFieldKey);

                    // A size of 0 means automatic sizing, which cannot be used when the value is
                    // painted directly, so fixed, cell-mapped text fields must have an explicit
                    // size.
                    if (pdfMap.FieldType == PdfMapDataType.Text && field.FontSize == 0 && pdfMap.OptionType == PdfMapOptionType.CellMapped && !pdfMap.AllowEdit)
                    {
                        throw new Exception("Font size for field: " + pdfMap.FieldName + " is 0 or set to Auto. Please set font size.");
                    }

                    pfd.fontSize = field.FontSize;

                    // Arial is used when the field declares no font.
                    string fontName = field.Font != null ? field.Font.PostscriptFontName : "Arial";

                    if (field is TextField)
                    {
                        TextField tf = field as TextField;
                        BaseFont ext = tf.ExtensionFont;
                        if (ext != null)
                        {
                            // The fourth entry of the first family-name record holds the family
                            // name; Bold or Italic is appended when only the PostScript name
                            // carries it, so "Arial" with "Arial-BoldMT" becomes "Arial Bold".
                            fontName = ext.FamilyFontName[0][3];
                            if (ext.PostscriptFontName.IndexOf("Bold") != -1 && fontName.IndexOf("Bold") == -1)
                            {
                                fontName = fontName + " Bold";
                            }
                            if (ext.PostscriptFontName.IndexOf("Italic") != -1 && fontName.IndexOf("Italic") == -1)
                            {
                                fontName = fontName + " Italic";
                            }
                        }

                        // GetAcroField builds a TextField for every type other than checkbox and
                        // radio button, so combo and list fields also take this branch and get
                        // their option lists here.
                        pfd.choices = acroFields.GetListOptionDisplay(formFieldKey);
                        pfd.choiceExports = acroFields.GetListOptionExport(formFieldKey);
                        pfd.choiceSelection = tf.ChoiceSelection;
                    }

                    // The name is looked up among the fonts registered in Initialize; an unknown
                    // name yields a font with no BaseFont and stops the export.
                    Font font = FontFactory.GetFont(fontName, field.FontSize);
                    if (font.BaseFont == null)
                    {
                        throw new Exception("Font: " + fontName + " not in Factory");
                    }

                    pfd.baseFont = font.BaseFont;

                    // Measures "Qq" to get the ascent used for vertical placement; when the font
                    // reports none, 60% of the size is used, so size 10 gives 6.
                    pfd.ascent = font.BaseFont.GetAscentPoint("Qq", field.FontSize);
                    if (pfd.ascent == 0)
                    {
                        pfd.ascent = (float)(field.FontSize * .6);
                    }
                    pfd.textColor = field.TextColor;
                    pfd.backColor = field.BackgroundColor;
                    pfd.alignment = field.Alignment;
                    pfd.borderWidth = field.BorderWidth;
                    pfd.rotation = field.Rotation;
                    pfd.maxCharCount = field.MaxCharacterLength;
                    pfd.options = field.Options;

                    // The numbers are iText field type codes, as noted per case; any other type
                    // leaves fieldType unchanged.
                    switch (fieldType)
                    {
                        case 4: //text
                            pfd.fieldType = PdfFieldType.Text;
                            if (pdfMap.OptionType == PdfMapOptionType.CellMapped)
                            {
                                // Clears the cell-mapped text so its template value does not
                                // remain in the flattened background; this only takes effect
                                // before Initialize closes the stamper.
                                stamper.AcroFields.SetField(formFieldKey, string.Empty);
                            }
                            break;
                        case 6: //combobox
                            pfd.fieldType = PdfFieldType.ComboBox;
                            break;
                        case 5: //list
                            pfd.fieldType = PdfFieldType.List;
                            break;
                        case 2: //checkbox
                            pfd.fieldType = PdfFieldType.Checkbox;
                            break;
                        case 3: //radiobutton
                            pfd.fieldType = PdfFieldType.RadioButton;
                            break;
                        case 7: //signature
                            pfd.fieldType = PdfFieldType.Signature;
                            break;
                        default:
                            break;
                    }
                    return pfd;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a form field dictionary element out of a care acrofield one
        /// </summary>
        /// <param name="acroFields">Acro forms fields</param>
        /// <param name="key">Key to the acroform field</param>
        /// <returns>The acroform field</returns>
        private static BaseField GetAcroField(AcroFields acroFields, string key)
        {
            int type = acroFields.GetFieldType(key);
            AcroFields.Item item = acroFields.GetFieldItem(key);

            BaseField field;

            if (type == AcroFields.FIELD_TYPE_CHECKBOX || type == AcroFields.FIELD_TYPE_RADIOBUTTON)
            {
                field = new RadioCheckField(null, null, null, null);
            }
            else
            {
                field = new TextField(null, null, null);
            }

            acroFields.DecodeGenericDictionary(item.Merged[0], field);
            return field;
        }
        #endregion

        #region RenderPage
        /// <summary>
        /// Called per page and populates each form field that passes the evaluator
        /// </summary>
        /// <param name="pageIdx"></param>
        protected override void RenderPage(int pageIdx)
        {
            // Rotate turns the box by 90 degrees each call, so a page rotation of 270 takes three
            // turns, making the output page match the template page's orientation.
            iTextSharp.text.Rectangle reader = this.templateReader.GetCropBox(pageIdx + 1);
            while (reader.Rotation < templateReader.GetPageRotation(pageIdx + 1))
            {
                reader = reader.Rotate();
            }
            // The size is set before NewPage so the new page takes it.
            exportPackage.Document.SetPageSize(reader);

            exportPackage.Document.NewPage();

            //Contruct the PdfContentByte class and populate each form fields for every single page
            PdfContentByte cb = exportPackage.Writer.DirectContent;
            PdfTemplate template = pageTemplates[pageIdx];
            int rotation = exportPackage.Document.PageSize.Rotation;
            // Each rotated case draws the background through a rotation matrix plus a shift by the
            // page width or height, keeping the rotated page inside the visible area; rotations
            // other than 0, 90, 180 and 270 are drawn unrotated.
            switch (rotation)
            {
                case 0:
                    //Default
                    cb.AddTemplate(template, 0, 0);
                    break;
                case 90:
                    //The Lower left corner of the page is the Lower right corner of the PDF
                    cb.AddTemplate(template, 0, -1f, 1f, 0, 0, exportPackage.Document.PageSize.Height);
                    break;
                case 180:
                    cb.AddTemplate(template, -1f, 0, 0, -1f, exportPackage.Document.PageSize.Width, exportPackage.Document.PageSize.Height);
                    break;
                case 270:
                    //The upper right of the page is the upper left of the PDF
                    cb.AddTemplate(template, 0, 1f, -1f, 0, exportPackage.Document.PageSize.Width, 0);
                    break;
                default:
                    //Default
                    cb.AddTemplate(template, 0, 0);
                    break;
            }

            //This is here so that the properties can be read and set from this point forth
            cb.SaveState();

            foreach (PdfFieldData fieldData in fieldDataArray)
            {
                // Only fields on this page whose value passed validation are drawn.
                if (fieldData.pageIdx == pageIdx && fieldData.pdfMap.IsValidValue)
                {
                    // Editable fields are recreated as live form fields, since flattening removed
                    // the originals.
                    if (fieldData.pdfMap.AllowEdit)
                    {
                        AcroFields.Item field = acroFields.GetFieldItem(fieldData.pdfMap.FieldName);
                        PdfAnnotation anno = null;
                        switch (fieldData.fieldType)
                        {
                            case PdfFieldType.Text:
                                // Each rebuilt field name gets the output page number appended,
                                // such as "Total_3", so fields repeated on several pages do not
                                // share a name.
                                TextField text = new TextField(exportPackage.Writer, new Rectangle(fieldData.rectangles[0].Left, fieldData.rectangles[0].Top, fieldData.rectangles[0].Right, fieldData.rectangles[0].Bottom), string.Format("{0}_{1}", fieldData.pdfMap.FieldName, exportPackage.Writer.PageNumber));

                                // Copies the original field's appearance settings onto the new
                                // field before the value and font are set.
                                acroFields.DecodeGenericDictionary(field.Merged[0], text);
                                text.Font = fieldData.baseFont;
                                text.Text = fieldData.pdfMap.CellValue != null ? fieldData.pdfMap.CellValue : "";
                                // The "!nl!" line-break marker is shown as a space in a single
                                // text value.
                                if (text.Text.IndexOf("!nl!") != -1)
                                {
                                    text.Text = text.Text.Replace("!nl!", " ");
                                }
                                anno = text.GetTextField();
                                break;
                            case PdfFieldType.ComboBox:
                                TextField combo = new TextField(exportPackage.Writer, new Rectangle(fieldData.rectangles[0].Left, fieldData.rectangles[0].Top, fieldData.rectangles[0].Right, fieldData.rectangles[0].Bottom), string.Format("{0}_{1}", fieldData.pdfMap.FieldName, exportPackage.Writer.PageNumber));
                                acroFields.DecodeGenericDictionary(field.Merged[0], combo);
                                combo.Font = fieldData.baseFont;
                                combo.Choices = fieldData.choices;
                                combo.ChoiceSelection = fieldData.choiceSelection;
                                combo.ChoiceExports = fieldData.choiceExports;
                                anno = combo.GetComboField();
                                break;
                            case PdfFieldType.List:
                                TextField list = new TextField(exportPackage.Writer, new Rectangle(fieldData.rectangles[0].Left, fieldData.rectangles[0].Top, fieldData.rectangles[0].Right, fieldData.rectangles[0].Bottom), string.Format("{0}_{1}", fieldData.pdfMap.FieldName, exportPackage.Writer.PageNumber));
                                acroFields.DecodeGenericDictionary(field.Merged[0], list);
                                list.Font = fieldData.baseFont;
                                list.Choices = fieldData.choices;
                                list.ChoiceSelection = fieldData.choiceSelection;
                                list.ChoiceExports = fieldData.choiceExports;
                                anno = list.GetListField();
                                break;
                            case PdfFieldType.Checkbox:
                            case PdfFieldType.RadioButton:
                                RadioCheckField rb = new RadioCheckField(exportPackage.Writer, new Rectangle(fieldData.rectangles[0].Left, fieldData.rectangles[0].Top, fieldData.rectangles[0].Right, fieldData.rectangles[0].Bottom), string.Format("{0}_{1}", fieldData.pdfMap.FieldName, exportPackage.Writer.PageNumber), fieldData.pdfMap.FieldName);
                                acroFields.DecodeGenericDictionary(field.Merged[0], rb);
                                rb.CheckType = fieldData.fieldType == PdfFieldType.Checkbox ? RadioCheckField.TYPE_CHECK : RadioCheckField.TYPE_CIRCLE;
                                // One widget gives a single checkbox; several widgets give a group
                                // with one child per widget, named like "Name.0_3" and using the
                                // index as its export value.
                                if (fieldData.rectangles.Length == 1)
                                {
                                    anno = rb.CheckField;
                                }
                                else
                                {
                                    PdfFormField checkboxGroup = rb.GetRadioGroup(false, false);
                                    for (int i = 0; i < fieldData.rectangles.Length; i++)
                                    {
                                        RadioCheckField biCheck = new RadioCheckField(exportPackage.Writer, new Rectangle(fieldData.rectangles[i].Left, fieldData.rectangles[i].Top, fieldData.rectangles[i].Right, fieldData.rectangles[i].Bottom), string.Format("{0}.{1}_{2}", fieldData.pdfMap.FieldName, i, exportPackage.Writer.PageNumber), i.ToString());
                                        acroFields.DecodeGenericDictionary(field.Merged[0], biCheck);
                                        biCheck.CheckType = fieldData.fieldType == PdfFieldType.Checkbox ? RadioCheckField.TYPE_CHECK : RadioCheckField.TYPE_CIRCLE;
                                        checkboxGroup.AddKid(biCheck.RadioField);
                                    }
                                    anno = checkboxGroup;
                                }
                                break;
                            case PdfFieldType.Signature:
                                // The signature field is created empty at the first widget's
                                // position.
                                PdfFormField signature = PdfFormField.CreateSignature(exportPackage.Writer);
                                signature.SetWidget(new Rectangle(fieldData.rectangles[0].Left, fieldData.rectangles[0].Top, fieldData.rectangles[0].Right, fieldData.rectangles[0].Bottom), PdfAnnotation.HighlightNone);
                                signature.FieldName = string.Format("{0}_{1}", fieldData.pdfMap.FieldName, exportPackage.Writer.PageNumber);
                                signature.SetPage();
                                anno = signature;
                                break;
                        }
                        exportPackage.Writer.AddAnnotation(anno);
                    }
                    else
                    {
                        // Fixed fields are painted straight into the page content.
                        cb.BeginText();
                        cb.SetFontAndSize(fieldData.baseFont, fieldData.fontSize);
                        if (fieldData.textColor != null)
                        {
                            cb.SetColorFill(fieldData.textColor);
                        }
                        else
                        {
                            cb.ResetRgbColorFill();
                        }
                        cb.SetTextRenderingMode(PdfContentByte.TEXT_RENDER_MODE_FILL);
                        float horizontal = 0;
                        // The x offset inside the field depends on alignment: with width 100 and
                        // border 1, left gives 2, right 98 and centre 50; any other alignment is
                        // changed to left.
                        switch (fieldData.alignment)
                        {
                            case PdfContentByte.ALIGN_LEFT:
                                horizontal = fieldData.borderWidth * 2;
                                break;
                            case PdfContentByte.ALIGN_RIGHT:
                                horizontal = fieldData.rectangles[0].Width - fieldData.borderWidth * 2;
                                break;
                            case PdfContentByte.ALIGN_CENTER:
                                horizontal = fieldData.rectangles[0].Width / 2f;
                                break;
                            default:
                                fieldData.alignment = PdfContentByte.ALIGN_LEFT;
                                horizontal = fieldData.borderWidth * 2;
                                break;
                        }

                        // The field's own rotation is used only on an unrotated output page.
                        float textRotation = exportPackage.Document.PageSize.Rotation == 0 ? fieldData.rotation : 0;

                        // Multi-line text is wrapped to the field width and drawn from the top
                        // down, 1.5 ascents per line, stopping once the next line would reach the
                        // bottom edge. With height 40 and ascent 8, the spacing is 12 and lines
                        // sit at 28, 16 and 4, after which the position drops to -8 and drawing
                        // stops.
                        if ((fieldData.options & PdfFormField.FF_MULTILINE) == PdfFormField.FF_MULTILINE)
                        {
                            float ascent = fieldData.ascent * 1.5f;
                            float vertical = fieldData.rectangles[0].Height - ascent;
                            // The System.Drawing font is only used to measure text for wrapping at
                            // "!nl!" markers and the field width.
                            System.Drawing.Font font = new System.Drawing.Font(fieldData.baseFont.PostscriptFontName, fieldData.fontSize);
                            string[] valueRows = Utilities.WordWrapString(pageInfo, fieldData.pdfMap.CellValue, fieldData.rectangles[0].Width, font, "!nl!");
                            foreach (string line in valueRows)
                            {
                                cb.ShowTextAligned(fieldData.alignment, line, fieldData.rectangles[0].Left + horizontal, fieldData.rectangles[0].Bottom + vertical, textRotation);
                                vertical -= ascent;
                                if (vertical <= 0)
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Single-line text is centred vertically: height 20 with ascent 6 puts
                            // the baseline 7 above the bottom.
                            float fieldVertical = (float)(fieldData.rectangles[0].Height - fieldData.ascent) / 2;
                            string fieldCellValue = fieldData.pdfMap.CellValue;
                            switch (fieldData.pdfMap.FieldType)
                            {
                                case PdfMapDataType.Text:
                                    if (fieldCellValue.IndexOf("!nl!") != -1)
                                    {
                                        fieldCellValue = fieldCellValue.Replace("!nl!", " ");
                                    }
                                    // A maximum length of 0 draws the value in one piece;
                                    // otherwise each character gets its own equal slot.
                                    if (fieldData.maxCharCount == 0)
                                    {
                                        cb.ShowTextAligned(fieldData.alignment, fieldCellValue, fieldData.rectangles[0].Left + horizontal, fieldData.rectangles[0].Bottom + fieldVertical, textRotation);
                                    }
                                    else
                                    {
                                        horizontal = fieldData.borderWidth * 2;
                                        // Slot width is field width divided by the maximum length,
                                        // so width 100 and a limit of 10 gives 10-point slots, and
                                        // text longer than 10 characters is cut to its first 10.
                                        float x = (fieldData.rectangles[0].Right - fieldData.rectangles[0].Left) / fieldData.maxCharCount;
                                        int n = fieldCellValue.Length > fieldData.maxCharCount ? fieldData.maxCharCount : fieldCellValue.Length;
                                        for (int i = 0; i < n; i++)
                                        {
                                            cb.ShowTextAligned(fieldData.alignment, fieldCellValue.Substring(i, 1), fieldData.rectangles[0].Left + horizontal, fieldData.rectangles[0].Bottom + fieldVertical, textRotation);
                                            horizontal = horizontal + x;
                                        }
                                    }
                                    break;
                                case PdfMapDataType.Image:
                                    // Image values are base64 image data, drawn at their own size
                                    // from the field's lower-left corner.
                                    Image pdfMapImage = Image.GetInstance(Base64Encoding.Decode(fieldCellValue));
                                    cb.AddImage(pdfMapImage, pdfMapImage.Width, 0, 0, pdfMapImage.Height, fieldData.rectangles[0].Left, fieldData.rectangles[0].Bottom);
                                    break;
                                default:
                                    break;
                            }
                        }

                        cb.EndText();

                        // A hyperlink result adds a clickable link area over the field.
                        if (fieldData.pdfMap.ExecuteFormulaData is UdfHyperlinkData)
                        {
                            UdfHyperlinkData udflink = (UdfHyperlinkData)fieldData.pdfMap.ExecuteFormulaData;
                            PdfAnnotation anno = PdfAnnotation.CreateLink(exportPackage.Writer, new Rectangle(fieldData.rectangles[0].Left, fieldData.rectangles[0].Top, fieldData.rectangles[0].Right, fieldData.rectangles[0].Bottom), new PdfName(""), new PdfAction(udflink.Url));
                            exportPackage.Writer.AddAnnotation(anno);
                        }
                    }
                }
            }

            cb.RestoreState();
            // Marks the page done and sets the flag that stops Finalize from rendering all pages
            // again.
            pageData[pageIdx].isRendered = true;
            pageRendered = true;
        }
        #endregion

        #region ExtractFields
        /// <summary>
        /// Builds the mapped collection of columns
        /// </summary>
        /// <param name="pageInfo">Object containing all the session information</param>
        /// <param name="reader">The actual PDF as a Stream</param>
        /// <returns></returns>
        static ReportPdfMapCollection ExtractFields(PageInfo pageInfo, PdfReader reader)
        {
            try
            {
                AcroFields acroFields = reader.AcroFields;
                XfaForm xfa = new XfaForm(reader);
                ReportPdfMapCollection pdfMaps = new ReportPdfMapCollection(pageInfo);
                foreach (string formFieldKey in acroFields.Fields.Keys)
                {
                    string formFieldName = GetFieldName(xfa, formFieldKey);
                    bool isReadOnly = (GetAcroField(acroFields, formFieldKey).Options & BaseField.READ_ONLY) > 0;
                    if (IsValidFieldType(acroFields.GetFieldType(formFieldKey)) && !isReadOnly && formFieldName != null)
                    {
                        PdfMap pdfMap = new PdfMap(PdfMapType.Pdf);
                        pdfMap.FieldName = formFieldName;
                        if (acroFields.GetFieldType(formFieldKey) != AcroFields.FIELD_TYPE_TEXT)
                        {
                            pdfMap.FieldType = PdfMapDataType.Other;
                        }
                        pdfMaps.Add(pdfMap);
                    }
                }
                pdfMaps.Sort();
                return pdfMaps;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Check if the field type is supported
        /// </summary>
        /// <param name="fieldType">Available field types from itextsharp</param>
        /// <returns></returns>
        static bool IsValidFieldType(int fieldType)
        {
            switch (fieldType)
            {
                case AcroFields.FIELD_TYPE_TEXT:
                case AcroFields.FIELD_TYPE_COMBO:
                case AcroFields.FIELD_TYPE_LIST:
                case AcroFields.FIELD_TYPE_CHECKBOX:
                case AcroFields.FIELD_TYPE_RADIOBUTTON:
                case AcroFields.FIELD_TYPE_SIGNATURE:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Gets the field name from XFA information
        /// </summary>
        /// <param name="xfa"></param>
        /// <param name="acroFieldKey"></param>
        /// <returns></returns>
        static string GetFieldName(XfaForm xfa, string acroFieldKey)
        {
            if (xfa.XfaPresent)
            {
                XmlNode xmlNode = xfa.FindDatasetsNode(acroFieldKey);
                if (xmlNode != null)
                {
                    return xmlNode.Name;
                }
                else
                {
                    return null;
                }
            }
            return acroFieldKey;
        }

        /// <summary>
        /// Public function the expose the ExtractFields method
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <param name="templateName"></param>
        /// <returns></returns>
        public static ReportPdfMapCollection GetFields(PageInfo pageInfo, string templateName)
        {
            PdfReader reader = null;
            try
            {
                reader = GetReportTemplate(pageInfo, templateName);
                return ExtractFields(pageInfo, reader);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }
        #endregion

        #region PopulateField
        protected override void PopulateField(PdfMap pdfMap, int pageIdx, string value)
        {
            // Stores the value through the inherited InitializeField.
            this.InitializeField(pdfMap, pageIdx, value);
        }
        #endregion
    }
}
