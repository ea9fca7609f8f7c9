/*
 * Checks the rules that run between recognition and the summary, on slices built by Slices.Of from
 * "Name=Value" lines. They cover label titles and kinds, STS roles and titles, merging copies with
 * a vote per field, titling STS backs, and the formatting CargoText applies to owners, sex and the
 * issuing office.
 */
using MiveRia.Desktop.Models;
using MiveRia.Desktop.Services;
using static MiveRia.Desktop.Tests.Slices;

namespace MiveRia.Desktop.Tests;

public class RulesTests
{
    [Fact]
    public void CargoFieldsTestLongerCodesFirst()
    {
        // INTPASSPORT is a prefix of INTPASSPORTADDR, so the longer label has to win. An unknown
        // label comes back unchanged, and NONE has its own title.
        Assert.Equal("Паспорт РФ (регистрация)", CargoFields.DocTypeRussian("INTPASSPORTADDR_2014"));
        Assert.Equal("Паспорт РФ", CargoFields.DocTypeRussian("INTPASSPORT_2014"));
        Assert.Equal("Водительское удостоверение (оборотная)", CargoFields.DocTypeRussian("DL_BACK"));
        Assert.Equal("СТС (оборотная)", CargoFields.DocTypeRussian("STSBACK_2006"));
        Assert.Equal("Документ не распознан", CargoFields.DocTypeRussian("NONE"));
        Assert.Equal("MYSTERY_1", CargoFields.DocTypeRussian("MYSTERY_1"));

        Assert.Equal(SummaryDocKind.PassportAddr, CargoFields.SummaryKind("INTPASSPORTADDR_2014"));
        Assert.Equal(SummaryDocKind.DlBack, CargoFields.SummaryKind("DLBACK_2014"));
        Assert.Equal(SummaryDocKind.StsBack, CargoFields.SummaryKind("STSBACK_2006"));
        Assert.Equal(SummaryDocKind.Other, CargoFields.SummaryKind("SNILS_2000"));

        // Whether a field is a cargo field depends on the document: Curb_mass counts only on an
        // STS front, and on an unlisted kind no field counts.
        Assert.True(CargoFields.IsCargoField("Registration_address", "INTPASSPORTADDR_2014"));
        Assert.False(CargoFields.IsCargoField("Last_name_ru", "INTPASSPORTADDR_2014"));
        Assert.True(CargoFields.IsCargoField("Curb_mass", "STS_2006"));
        Assert.False(CargoFields.IsCargoField("Curb_mass", "STSBACK_2006"));
        Assert.False(CargoFields.IsCargoField("Last_name_ru", "SNILS_2000"));

        // The same field gets a label that depends on the document: Issue_date is the issue date
        // on the back but the registration date on the front.
        Assert.Equal("Дата выдачи", CargoFields.FieldLabelRussian("Issue_date", "STSBACK_2006"));
        Assert.Equal("Дата регистрации", CargoFields.FieldLabelRussian("Issue_date", "STS_2006"));
        Assert.Equal("Номер ВУ", CargoFields.FieldLabelRussian("Licence_number", "DL_2014"));
        Assert.Equal("Код подразделения ГИБДД", CargoFields.FieldLabelRussian("Issue_organisation_code", "STSBACK_2006"));
        Assert.Equal("12345", CargoFields.DigitsOnly("12 345 кг"));
        Assert.Null(CargoFields.DigitsOnly("кг"));
    }

    [Fact]
    public void StsRoleComesFromPlateTypeOrCategory()
    {
        StsVehicleRole Role(params string[] fields) => StsClassification.Role(Of("STS_2006", fields).Ocr);

        Assert.Equal(StsVehicleRole.Trailer, Role("Reg_number=ав 1234 77"));
        Assert.Equal(StsVehicleRole.Tractor, Role("Reg_number=А123ВС77"));
        Assert.Equal(StsVehicleRole.Trailer, Role("Vehicle_type=Полуприцеп фургон"));
        Assert.Equal(StsVehicleRole.Trailer, Role("Vehicle_category= O4"));
        Assert.Equal(StsVehicleRole.Tractor, Role("Vehicle_type=Грузовой тягач", "Vehicle_category=C"));
        Assert.Equal(StsVehicleRole.Tractor, Role());

        // The first block of a role carries no number; later blocks carry their count in brackets.
        Assert.Equal("СТС прицепа (3)", StsClassification.BlockTitle(StsVehicleRole.Trailer, 3));
        Assert.Equal("СТС тягача", StsClassification.BlockTitle(StsVehicleRole.Tractor, 1));
        // Spaces and dashes are removed; the number in this form is what ties a back to its front.
        Assert.Equal("9910123456", StsClassification.NormalizeLicenceNumber(" 99 10-123456"));
    }

    [Fact]
    public void MergeGroupsByIdentityAndVotesEachField()
    {
        // first and copy have the same number once spaces and dashes are ignored, so they merge,
        // while other differs. tractor and trailer share a number but differ in category, and they
        // stay apart.
        DocSlice first = Of("INTPASSPORT_2014", "Licence_number=45 06 123456", "Last_name_ru=ИВАНОВ");
        DocSlice copy = Of("INTPASSPORT_2014", "Licence_number=4506-123456", "Last_name_ru=ИВАНОВ", "Sex_ru=МУЖ.");
        DocSlice other = Of("INTPASSPORT_2014", "Licence_number=45 07 000001");
        DocSlice tractor = Of("STS_2006", "Licence_number=99 10 123456", "Vehicle_category=C");
        DocSlice trailer = Of("STS_2006", "Licence_number=99 10 123456", "Vehicle_category=O4");

        var merged = DocumentMerge.MergeForCargo([first, copy, other, tractor, trailer]);
        Assert.Equal([first.DocId, other.DocId, tractor.DocId, trailer.DocId], merged.Select(s => s.DocId));
        // A field found only in the copy is added to the merged slice, and Source counts the
        // copies merged in.
        Assert.Equal("МУЖ.", merged[0].Ocr["Sex_ru"]);
        Assert.Equal("scan.png — Паспорт РФ (+1 коп.)", merged[0].Source);

        DocSlice Unread(string source) => Of("INTPASSPORT_2014") with { Source = source };
        // Slices without a number have nothing to group by, so two unread passports stay separate.
        Assert.Equal(2, DocumentMerge.MergeForCargo([Unread("a.png — Паспорт РФ"), Unread("b.png — Паспорт РФ")]).Count);

        DocSlice Read(string name, double conf) =>
            Of("DL_2014", "Licence_number=99 01 123456", "Last_name_ru=" + name) with { Conf = new() { ["Last_name_ru"] = conf } };
        string Voted(params DocSlice[] copies) => DocumentMerge.MergeForCargo(copies).Single().Ocr["Last_name_ru"];

        // More copies outweigh higher confidence: two ИВАНОВ at 0.4 beat one ИВАН0В at 0.99. With
        // one copy each, the higher confidence wins.
        Assert.Equal("ИВАНОВ", Voted(Read("ИВАН0В", 0.99), Read("ИВАНОВ", 0.4), Read("ИВАНОВ", 0.4)));
        Assert.Equal("ИВАНОВ", Voted(Read("ИВАН0В", 0.4), Read("ИВАНОВ", 0.9)));
    }

    [Fact]
    public void StsBackIsTitledAfterTheFrontWithItsNumber()
    {
        DocSlice front = Of("STS_2006", "Licence_number=99 11 654321", "Vehicle_category=O4");
        DocSlice back = Of("STSBACK_2006", "Licence_number=9911 654321");
        DocSlice stray = Of("STSBACK_2006", "Licence_number=77 00 000000");
        List<DocSlice> slices = [front, back, stray];
        List<DocumentPreviewItem> documents = [new() { Id = back.DocId, Title = back.TitleRu }];
        List<FieldRow> rows = [new() { DocId = back.DocId, Source = back.Source }];

        // Apply renames the slice, the preview item with the same Id and the row with the same
        // DocId in place, and it leaves the stray back untouched.
        StsBackMatcher.Apply(slices, documents, rows);

        Assert.Equal("СТС прицепа (оборотная)", slices[1].TitleRu);
        Assert.Equal("СТС прицепа (оборотная)", documents[0].Title);
        Assert.Equal("scan.png — СТС прицепа (оборотная)", slices[1].Source);
        Assert.Equal("scan.png — СТС прицепа (оборотная)", rows[0].Source);
        Assert.Same(stray, slices[2]);
    }

    [Fact]
    public void SummaryFormatsOwnersSexAndIssuedByAndLeavesEmptySectionsOut()
    {
        // Restricting SummaryLines to the given keys means each assertion sees only that line, or
        // empty text when the line has no value.
        string Build(DocSlice[] slices, params string[] lines) =>
            CargoText.Build(slices, new AppSettings { SummaryLines = [.. lines] });
        string Owner(params string[] name) =>
            Build([Of("STSBACK_2006", name)], "stsback_owner").Split(": ", 2)[1];

        // Stray quotes become plain ones around a title-cased name. A repeated "ип Лето" collapses
        // into one with ИП in capitals. A first name that repeats the last name, ignoring case, is
        // dropped.
        Assert.Equal("ООО \"Лето\"", Owner("Last_name_ru=ООО»«Лето»"));
        Assert.Equal("ИП \"Лето\"", Owner("Last_name_ru=ип Лето ИП Лето"));
        Assert.Equal("ЛЕТО ИП", Owner("Last_name_ru=ЛЕТО", "First_name_ru=лето", "Middle_name_ru=ИП"));

        string Sex(string raw) => Build([Of("INTPASSPORT_2014"), Of("INTPASSPORT_2014", "Sex_ru=" + raw)], "passport_sex");
        // Ж, F and МЖ all give "Жен.", and муж. gives "Муж."; an unknown value leaves the line
        // out. The first passport has no sex, so the value comes from the second.
        Assert.Equal("Пол: Жен.", Sex("Ж"));
        Assert.Equal("Пол: Жен.", Sex("F"));
        Assert.Equal("Пол: Муж.", Sex("муж."));
        Assert.Equal("Пол: Жен.", Sex("МЖ"));
        Assert.Equal("", Sex("X"));

        // The issued-by line holds the office name, the code after "код подразделения", or both
        // joined by a comma as in the full summary.
        Assert.Equal("Кем выдан: код подразделения 770-001",
            Build([Of("INTPASSPORT_2014", "Issue_organisation_code=770-001")], "passport_issued_by"));
        Assert.Equal("Кем выдан: ОВД",
            Build([Of("INTPASSPORT_2014", "Issue_organization_ru=ОВД")], "passport_issued_by"));

        DocSlice[] sparse =
        [
            Of("INTPASSPORT_2014", "Issue_date=15.03.2005"),
            Of("STS_2006", "VIN=XTA000"),
            Of("DL_2014", "Licence_number=99 01 123456"),
        ];
        // Lines with no value are left out, and so are their empty sections and blank lines; only
        // the licence number remains.
        Assert.Equal("ВУ: 99 01 123456", Build(sparse, "passport_number", "sts_plate", "dl_number"));
    }
}
