/*
 * Reads a specification file into plain text. The file extension picks a format, the bytes are
 * parsed on a worker thread, and each format is flattened line by line, with page or sheet header
 * lines and table rows joined cell by cell. Parse failures of every format surface as
 * InvalidOperationException wrapping the library's exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;
using UiStrings = Resources2.UiStrings;
using Word = DocumentFormat.OpenXml.Wordprocessing;

namespace WelviRo;

/// <summary>
/// Extracts plain text from PDF, Word and Excel specification documents.
/// </summary>
public static class SpecDocumentParser
{
    /// <summary>
    /// The extension is lowercased before comparison, so matching ignores case; any extension
    /// outside the three groups, including none, throws NotSupportedException.
    /// </summary>
    public static SpecDocumentType GetDocumentType(string filePath)
    {
        string extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension == UiStrings.akc())
        {
            return SpecDocumentType.Pdf;
        }
        if (extension == UiStrings.akD() || extension == UiStrings.akd())
        {
            return SpecDocumentType.Docx;
        }
        if (extension == UiStrings.akE() || extension == UiStrings.ake())
        {
            return SpecDocumentType.Xlsx;
        }
        throw new NotSupportedException(UiStrings.akF() + extension + UiStrings.akf());
    }

    public static async Task<string> ExtractTextAsync(string filePath, CancellationToken ct = default)
    {
        // The whole file is read before its type is checked, so a missing file fails with the IO
        // exception, and an unsupported one fails only after the read.
        byte[] data = await File.ReadAllBytesAsync(filePath, ct);
        SpecDocumentType type = GetDocumentType(filePath);
        return await ExtractTextAsync(data, type, ct);
    }

    public static Task<string> ExtractTextAsync(byte[] fileData, SpecDocumentType fileType, CancellationToken ct = default)
    {
        // Parsing runs through Task.Run to keep it off the calling thread; the token is checked
        // only before parsing starts, so an extraction already running is not stopped by it.
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            return fileType switch
            {
                SpecDocumentType.Pdf => ExtractPdfText(fileData),
                SpecDocumentType.Docx => ExtractDocxText(fileData),
                SpecDocumentType.Xlsx => ExtractXlsxText(fileData),
                _ => throw new NotSupportedException($"{UiStrings.BFp()}{fileType}")
            };
        }, ct);
    }

    private static string ExtractPdfText(byte[] data)
    {
        var sb = new StringBuilder();
        try
        {
            using PdfDocument document = PdfDocument.Open(data);
            // PdfPig pages are numbered from 1; pages holding only whitespace get no header and no
            // blank separator line.
            for (int pageNumber = 1; pageNumber <= document.NumberOfPages; pageNumber++)
            {
                string text = document.GetPage(pageNumber).Text;
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }
                sb.AppendLine($"{UiStrings.akG()}{pageNumber}{UiStrings.akg()}");
                sb.AppendLine(text);
            }
        }
        catch (Exception ex)
        {
            // The inner exception is kept so the library's own error stays available.
            throw new InvalidOperationException(UiStrings.akH() + ex.Message, ex);
        }
        return sb.ToString();
    }

    private static string ExtractDocxText(byte[] data)
    {
        var sb = new StringBuilder();
        try
        {
            // The package is opened read-only.
            using var stream = new MemoryStream(data);
            using WordprocessingDocument document = WordprocessingDocument.Open(stream, false);
            Word.Body? body = document.MainDocumentPart?.Document?.Body;
            if (body == null)
            {
                // A document without a body yields this resource string instead of throwing.
                return UiStrings.al();
            }

            // Only the body's direct children are walked; text inside tables is reached through
            // the table branch, one line per row.
            foreach (var element in body.ChildElements)
            {
                if (element is Word.Paragraph paragraph)
                {
                    string text = paragraph.InnerText;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        sb.AppendLine(text);
                    }
                }
                else if (element is Word.Table table)
                {
                    foreach (Word.TableRow row in table.Elements<Word.TableRow>())
                    {
                        var cells = row.Elements<Word.TableCell>()
                            .Select(cell => cell.InnerText?.Trim() ?? UiStrings.al());
                        // Cells are trimmed and joined with the same separator the spreadsheet
                        // path uses, and each table ends with a blank line.
                        sb.AppendLine(string.Join(UiStrings.FL(), cells));
                    }
                    sb.AppendLine();
                }
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(UiStrings.akh() + ex.Message, ex);
        }
        return sb.ToString();
    }

    private static string ExtractXlsxText(byte[] data)
    {
        var sb = new StringBuilder();
        try
        {
            using var stream = new MemoryStream(data);
            using var workbook = new XLWorkbook(stream);
            foreach (IXLWorksheet worksheet in workbook.Worksheets)
            {
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }
                // Every worksheet gets a header line, even one with no used range, which is then
                // skipped.
                sb.AppendLine($"{UiStrings.akI()}{worksheet.Name}{UiStrings.akg()}");

                IXLRange? range = worksheet.RangeUsed();
                if (range == null)
                {
                    continue;
                }

                foreach (IXLRangeRow row in range.Rows())
                {
                    var cells = row.Cells().Select(cell =>
                    {
                        try
                        {
                            // If formatting a cell throws, the text of its raw value is used
                            // instead, so one bad cell does not fail the whole workbook.
                            return cell.GetFormattedString()?.Trim() ?? UiStrings.al();
                        }
                        catch
                        {
                            return cell.Value.ToString()?.Trim() ?? UiStrings.al();
                        }
                    });
                    sb.AppendLine(string.Join(UiStrings.FL(), cells));
                }
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(UiStrings.aki() + ex.Message, ex);
        }
        return sb.ToString();
    }
}
