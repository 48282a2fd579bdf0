/*
 * Tests the printer service with profiles it stores and with NetworkReceiptPrinter, a local
 * listener that captures the bytes of a print job. Network builds a create request for a network
 * printer whose address field holds host and port, with windows-1256 as the default codepage. The
 * tests cover the default flag moving between profiles and deletion. They also cover rejection of
 * a blank name, the ESC/POS framing and Arabic text of a test print in two codepages, and the
 * error when nothing listens at the address.
 */
using System.Text;
using RalteRel.Business.Printing;
using RalteRel.Core.Entities.Printing;
using RalteRel.Stubs;

namespace RalteRel.Tests.Printing;

public class PrinterServiceTests
{
    static CreatePrinterProfileRequest Network(string name, string address, string codepage = "windows-1256", bool makeDefault = false) =>
        new(name, PrinterConnectionType.Network, address, 80, codepage, makeDefault);

    [Fact]
    public async Task Profiles_are_created_the_second_made_default_and_one_deleted()
    {
        await using var host = await TestHost.CreateAsync();
        var printers = host.Get<IPrinterService>();
        var first = (await printers.CreateAsync(Network("الكاشير", "127.0.0.1:9100", makeDefault: true))).Value;
        var second = (await printers.CreateAsync(Network("المطبخ", "127.0.0.1:9101"))).Value;

        // Making the second profile default clears the flag on the first, so exactly one profile
        // is default afterwards.
        Assert.True((await printers.SetDefaultAsync(second)).Success);
        Assert.Equal([("الكاشير", false), ("المطبخ", true)], (await printers.GetAllAsync()).Select(p => (p.Name, p.IsDefault)));
        Assert.Equal(second, (await printers.GetDefaultAsync()).Id);

        Assert.True((await printers.DeleteAsync(first)).Success);
        Assert.Equal(second, Assert.Single(await printers.GetAllAsync()).Id);
        // Deleting an id that is already gone fails, and a name of only whitespace is rejected at
        // creation.
        Assert.False((await printers.DeleteAsync(first)).Success);
        Assert.False((await printers.CreateAsync(Network(" ", "127.0.0.1:9100"))).Success);
    }

    [Theory]
    [InlineData("windows-1256")]
    [InlineData("ibm864")] // shapes letters into the forms it holds; a medial ظ has only its isolated one
    public async Task Test_print_arrives_as_EscPos_with_the_Arabic_text_in_the_codepage_and_a_cut(string codepage)
    {
        await using var host = await TestHost.CreateAsync();
        await using var printer = new NetworkReceiptPrinter();
        var printers = host.Get<IPrinterService>();
        var id = (await printers.CreateAsync(Network("الكاشير", printer.Address, codepage))).Value;

        Assert.True((await printers.TestPrintAsync(id)).Success);
        // The job is awaited with a ten-second limit, so a print that never arrives fails the test
        // instead of hanging it.
        var job = await printer.ReadJobAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

        // ESC @ (initialise) must open the job, and GS V 1 (cut) must end it.
        Assert.Equal([0x1B, (byte)'@'], job[..2]);
        Assert.Equal([0x1D, (byte)'V', 1], job[^3..]);
        // The whole job, control bytes included, is decoded with the profile's codepage; the
        // Arabic is then found by substring search.
        var text = Encoding.GetEncoding(codepage).GetString(job);
        // Printed left to right, so the Arabic arrives reversed; shaped forms fold back to letters.
        foreach (var words in new[] { "صفحة اختبار", "يظهر بشكل صحيح" })
            Assert.Contains(new string(words.Reverse().ToArray()), text.Normalize(NormalizationForm.FormKC));
    }

    [Fact]
    public async Task Test_print_to_an_unreachable_printer_fails_with_a_message()
    {
        await using var host = await TestHost.CreateAsync();
        // Disposing the listener frees its address, so the printer profile points at a port with
        // nothing behind it.
        var gone = new NetworkReceiptPrinter();
        await gone.DisposeAsync();
        var printers = host.Get<IPrinterService>();
        var id = (await printers.CreateAsync(Network("الكاشير", gone.Address))).Value;

        var result = await printers.TestPrintAsync(id);

        Assert.False(result.Success);
        // The single error must name the address, so the user can tell which printer failed.
        Assert.Contains(gone.Address, Assert.Single(result.Errors));
    }
}
