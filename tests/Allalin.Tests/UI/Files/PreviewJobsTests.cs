/*
 * Tests the properties panel's document preview on an SFTP folder. Each test puts a file on the
 * server, lists the folder, opens that file's properties and checks the preview view model the
 * file list then exposes. The PDF test builds its two-page file by hand, so the expected page
 * count and text are known. Each test gets its own pane and folder from InitializeAsync.
 */
using System.Text;
using Allalin.Core;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.Files;

/// <summary>Document previews in the properties panel, read from an SFTP Connection, PDF pages drawn by pdfium.</summary>
[Collection(DataCollection.Name)]
public sealed class PreviewJobsTests : IAsyncLifetime
{
    /// <summary>
    /// Null only until InitializeAsync assigns it, which xUnit awaits before each test.
    /// </summary>
    private Pane _pane = null!;
    private ActiveConnection _sftp = null!;

    public async ValueTask InitializeAsync()
    {
        _pane = Pane.Open();
        (_sftp, _) = await _pane.SftpFolderAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await _pane.DisposeAsync();
        // The pane is disposed first and its Data last.
        _pane.Data.Dispose();
    }

    /// <summary>
    /// Assert.Single fails the test when no item, or more than one item, carries the name, so a
    /// lookup also checks the name is listed once.
    /// </summary>
    private StorageItemViewModel Row(string name) => Assert.Single(_pane.FileList.Items, item => item.Name == name);

    [Fact]
    public async Task A_pdf_shows_its_pages_drawn_by_pdfium()
    {
        // The file is uploaded through a provider connected directly, not through the pane's
        // queue, and the provider is disposed before the pane lists the folder.
        await using (var provider = await _pane.Factory.ConnectAsync(_sftp))
        {
            await provider.Provider.UploadAsync(new MemoryStream(TwoPagePdf()), Pane.Below(_sftp, "brochure.pdf"));
        }

        // The folder must be listed before Row, which searches the items ShowAsync loaded.
        await _pane.FileList.ShowAsync(_sftp);
        await _pane.FileList.ShowPropertiesAsync(Row("brochure.pdf"));

        var pdf = Assert.IsType<PdfPreviewViewModel>(_pane.FileList.DocumentPreview);
        // Two matches /Count 2 and the two Kids in the handmade PDF.
        Assert.Equal(2, pdf.PageCount);
        Assert.Equal("Page 1 of 2", pdf.PageText);
        // Pages is indexed from zero, so this is the second page, the one that reads "Second
        // page".
        var page = pdf.Pages[1];
        // A page holds no image until EnsureRenderedAsync is awaited; Failure is checked before
        // Image so a render error shows as itself.
        await page.EnsureRenderedAsync(1.0);
        Assert.Null(page.Failure);
        Assert.NotNull(page.Image);
        Assert.NotEmpty(page.Image);
    }

    [Fact]
    public async Task A_csv_file_shows_its_rows()
    {
        // Lines end in \n, including the last one.
        await _pane.PutAsync(_sftp, "people.csv", "name,city\nAda,London\nGrace,Arlington\n");
        await _pane.FileList.ShowAsync(_sftp);

        await _pane.FileList.ShowPropertiesAsync(Row("people.csv"));

        var sheet = Assert.Single(Assert.IsType<SpreadsheetPreviewViewModel>(_pane.FileList.DocumentPreview).Sheets);
        // Cells are joined with commas again to compare each row with its source line; three rows
        // expected means the trailing newline adds no empty row.
        Assert.Equal(["name,city", "Ada,London", "Grace,Arlington"], sheet.Rows.Select(row => string.Join(",", row)));
    }

    /// <summary>A PDF of two Letter pages, each with a line of text, written object by object with its cross-reference table.</summary>
    private static byte[] TwoPagePdf()
    {
        // Objects are numbered from 1 by array position, so the "n 0 R" references depend on this
        // order: 2 is the page tree, 3 and 4 the pages, 5 and 6 their contents, 7 the font.
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 5 0 R /Resources << /Font << /F1 7 0 R >> >> >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 6 0 R /Resources << /Font << /F1 7 0 R >> >> >>",
            Stream("BT /F1 24 Tf 72 700 Td (First page) Tj ET"),
            Stream("BT /F1 24 Tf 72 700 Td (Second page) Tj ET"),
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ];

        // StringBuilder length doubles as a byte offset because every character is ASCII and is
        // encoded one byte each at the end.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var index = 0; index < objects.Length; index++)
        {
            // The offset is taken before the object is appended, so it points at its "n 0 obj"
            // line.
            offsets.Add(pdf.Length);
            pdf.Append($"{index + 1} 0 obj\n{objects[index]}\nendobj\n");
        }

        // startxref must give the offset of the xref keyword itself, which follows the last
        // object.
        var xref = pdf.Length;
        // One more entry than there are objects, because object 0 is the free-list head
        // "0000000000 65535 f".
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
        {
            // Each entry is a ten-digit zero-padded offset; the first object starts right after
            // the nine-character header "%PDF-1.4\n", so its entry is 0000000009.
            pdf.Append($"{offset:D10} 00000 n \n");
        }

        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());

        // /Length uses content.Length, equal to the byte count since the content is ASCII.
        static string Stream(string content) => $"<< /Length {content.Length} >>\nstream\n{content}\nendstream";
    }
}
