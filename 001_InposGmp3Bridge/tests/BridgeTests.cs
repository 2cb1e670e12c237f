using System.Text.Json;
using Xunit;

namespace InposGmp3Bridge.Tests;

public class BridgeTests(Bridge bridge) : IClassFixture<Bridge>
{
    static string Str(JsonElement e, string name) => e.GetProperty(name).ToString();

    JsonElement Sale(string body)
    {
        var r = bridge.Post("/receipt", body);
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        return r;
    }

    [Fact]
    public void Start_ReadiesTheRegister_AndHealthGivesTheSicilUpperCased()
    {
        var r = bridge.Get("/health");
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.Equal("AB123", Str(r, "sicil"));
        // Any method, with or without the trailing slash, and never a sale.
        Assert.Equal(r.GetRawText(), bridge.Post("/health/", """{"items":[{"name":"Su","price":5,"qty":1,"section":1}]}""").GetRawText());
        Assert.Contains("SetActiveDevice: Success", bridge.Log);
        Assert.Contains("Kısım 3: GENEL %20", bridge.Log);
    }

    [Fact]
    public void Sections_ListsTheRegistersSections()
    {
        var r = bridge.Get("/sections");
        Assert.Equal("""[{"no":1,"name":"GIDA %1"},{"no":2,"name":"GIDA %10"},{"no":3,"name":"GENEL %20"}]""", r.GetProperty("sections").GetRawText());
    }

    [Fact]
    public void CashSale_PrintsItsLinesInTheVatSections_AndTheNextReceiptNumberRises()
    {
        int from = bridge.PrintedLength;
        var first = Sale("""{"items":[{"name":"ELMA","price":12.5,"qty":2,"vat":10},{"name":"Deterjan","price":"30,00","qty":1,"vat":20},{"name":"Tuz","price":5,"qty":1,"vat":8},{"name":"Ekmek","price":10,"vat":1}],"method":"nakit","total":70}""");
        Assert.Equal("Fiş cihazdan çıktı (TimPOS)", Str(first, "message"));
        var printed = bridge.PrintedSince(from, "NAKİT");
        Assert.Contains($"FİŞ NO: {Str(first, "receipt_no")}  Z NO: {Str(first, "z_no")}", printed);
        Assert.Contains("ELMA  2,000 x  kısım GIDA %10", printed);
        Assert.Contains("Deterjan  1,000 x  kısım GENEL %20", printed);
        // No section is named for 8 %, so the first section takes it.
        Assert.Contains("Tuz  1,000 x  kısım GIDA %1", printed);
        // A line without a quantity is one unit.
        Assert.Contains("Ekmek  1,000 x  kısım GIDA %1", printed);
        Assert.Matches(@"TOPLAM +70,00", printed);
        var next = Sale("""{"items":[{"name":"ELMA","price":1,"qty":1,"section":1}]}""");
        Assert.Equal(int.Parse(Str(first, "receipt_no")) + 1, int.Parse(Str(next, "receipt_no")));
    }

    [Fact]
    public void SplitPayment_AddsTheCardPart_AndClosesWithCash()
    {
        int from = bridge.PrintedLength;
        Sale("""{"items":[{"name":"Peynir","price":55,"qty":1,"vat":1}],"payments":[{"method":"kredi kartı","amount":30},{"method":"nakit","amount":25},{"method":"nakit","amount":0}]}""");
        var printed = bridge.PrintedSince(from, "NAKİT");
        Assert.Matches(@"KREDİ KARTI +30,00", printed);
        Assert.Matches(@"NAKİT +25,00", printed);
    }

    [Fact]
    public void DiscountedLine_PrintsWithItsDiscount_AndAFreeLineIsLeftOff()
    {
        int from = bridge.PrintedLength;
        Sale("""{"items":[{"name":"Kaşar","price":100,"qty":1,"vat":1,"net":75},{"name":"Çay","price":10,"qty":1,"vat":1,"net":0}],"method":"card","total":75}""");
        var printed = bridge.PrintedSince(from, "KREDİ KARTI");
        Assert.Contains("Kaşar İNDİRİM %25", printed);
        Assert.Matches(@"İNDİRİM +25,00", printed);
        Assert.Matches(@"TOPLAM +75,00", printed);
        Assert.DoesNotContain("Çay", printed);
    }

    [Fact]
    public void RegisterTotalOffThePosTotal_SaleIsWrittenAgainWithNetPrices()
    {
        int from = bridge.PrintedLength;
        // The register makes 95,00 of the discount fields; the till says 94,00.
        Sale("""{"items":[{"name":"Kaşar","price":100,"qty":1,"vat":1,"net":75},{"name":"Kalem","price":10,"qty":3,"vat":20,"net":20}],"total":94}""");
        var printed = bridge.PrintedSince(from, "NAKİT");
        Assert.Contains("SATIŞ İPTAL (2 kalem)", printed);
        var receipt = printed[printed.IndexOf("FİŞ NO")..];
        Assert.DoesNotContain("İNDİRİM", receipt);
        Assert.Contains("Kaşar  1,000 x", receipt);
        // 20,00 does not divide into 3, so the line is one unit at the net amount.
        Assert.Contains("3x Kalem  1,000 x", receipt);
        Assert.Matches(@"TOPLAM +95,00", receipt);
    }

    [Fact]
    public void Cancel_DropsTheOpenSale()
    {
        Assert.Equal("""{"ok":true}""", bridge.Post("/receipt", """{"op":"cancel"}""").GetRawText());
    }

    [Fact]
    public void Reports_XAndZPrint_ZStartsTheNextZ_AndOtherTypesAreRefused()
    {
        var before = Sale("""{"items":[{"name":"Su","price":5,"qty":1,"section":1}]}""");
        int from = bridge.PrintedLength;
        Assert.Equal("X", Str(bridge.Post("/report", """{"type":"x"}"""), "type"));
        Assert.Equal("Z", Str(bridge.Post("/report", """{"type":"Z"}"""), "type"));
        var printed = bridge.PrintedSince(from, "Z RAPORU");
        Assert.Contains("X RAPORU", printed);
        Assert.Contains($"Z RAPORU  Z NO: {Str(before, "z_no")}", printed);
        var after = Sale("""{"items":[{"name":"Su","price":5,"qty":1,"section":1}]}""");
        Assert.Equal(int.Parse(Str(before, "z_no")) + 1, int.Parse(Str(after, "z_no")));
        var refused = bridge.Post("/report", """{"type":"Y"}""");
        Assert.Equal("Rapor türü X ya da Z olmalı", Str(refused, "error"));
    }

    [Fact]
    public void PostFromAForeignPage_IsRefused_AndTheTillsOwnPageIsServed()
    {
        int from = bridge.PrintedLength;
        Assert.Equal("Bu sayfadan gelen istek kabul edilmiyor", Str(bridge.Post("/report", """{"type":"Z"}""", "https://example.com"), "error"));
        Assert.Equal("Bu sayfadan gelen istek kabul edilmiyor", Str(bridge.Post("/receipt", """{"items":[{"name":"Su","price":5,"qty":1,"section":1}]}""", "null"), "error"));
        Assert.Equal(from, bridge.PrintedLength);
        Assert.True(bridge.Post("/report", """{"type":"X"}""", "http://127.0.0.1:8090").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void ErrorPaths_AreRefused()
    {
        Assert.Equal("POST bekleniyor", Str(bridge.Get("/receipt"), "error"));
        Assert.Equal("POST bekleniyor", Str(bridge.Get("/report"), "error"));
        Assert.Equal("Kalem listesi boş", Str(bridge.Post("/receipt", """{"method":"cash"}"""), "error"));
        Assert.Equal("Kalem listesi boş", Str(bridge.Post("/receipt", """{"items":"ELMA"}"""), "error"));
        Assert.Equal("Satış kapatılamadı (ödeme) (InvalidState)", Str(bridge.Post("/receipt", """{"items":[]}"""), "error"));
        Assert.Equal("Kalem eklenemedi: Vida (UndefinedSection)", Str(bridge.Post("/receipt", """{"items":[{"name":"Vida","price":1,"section":7}]}"""), "error"));
        Assert.False(bridge.Post("/receipt", "{items").GetProperty("ok").GetBoolean());
        // Each refusal left the register ready for the next sale.
        Sale("""{"items":[{"name":"Su","price":5,"qty":1,"section":1}]}""");
    }
}

public class NoSicilTests
{
    [Fact]
    public void RegisterThatNeverAnswers_SaleAnswersNoReceipt()
    {
        using var bridge = new Bridge(null);
        var r = bridge.Post("/receipt", """{"items":[{"name":"Su","price":5}]}""");
        Assert.False(r.GetProperty("ok").GetBoolean());
        Assert.True(r.GetProperty("no_receipt").GetBoolean());
        Assert.True(r.GetProperty("asleep").GetBoolean());
        Assert.Contains("Initialize: CommunicationError", bridge.Log);
    }
}
