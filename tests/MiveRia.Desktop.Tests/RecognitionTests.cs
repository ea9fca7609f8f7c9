/*
 * Runs QR-coded documents from files to the cargo summary: a plain page, a 2×2 sheet, a JPEG and a
 * two-page PDF are expanded into frames and read, then turned into DocSlices. STS backs are
 * matched, copies are merged, and the summary is compared line by line. Recognize is shared with
 * FramesTests.
 */
using MiveRia.Desktop.Services;
using RussianDocs.DocumentProcessing.Inference;
using RussianDocs.DocumentProcessing.Modules;
using RussianDocs.DocumentProcessing.Pipeline;

namespace MiveRia.Desktop.Tests;

public class RecognitionTests
{
    /// <summary>
    /// Birth_date is written as 1-2-1980, and the summary shows 01.02.1980 from OcrNormalized,
    /// which is filled only for names ending in _date.
    /// </summary>
    private static readonly string Passport = QrDocs.Text(
        "INTPASSPORT_2014",
        "Last_name_ru=ИВАНОВ",
        "First_name_ru=ИВАН",
        "Middle_name_ru=ИВАНОВИЧ",
        "Birth_date=1-2-1980",
        "Sex_ru=МУЖ.",
        "Licence_number=45 06 123456",
        "Issue_organization_ru=ГУ МВД РОССИИ ПО Г. МОСКВЕ",
        "Issue_organisation_code=770-001",
        "Issue_date=15.03.2005");

    /// <summary>
    /// The later Moscow stamp is the current one, so its lines and 12.03.2015 reach the summary,
    /// and the Tver stamp is dropped.
    /// </summary>
    private static readonly string Registration = QrDocs.Text(
        "INTPASSPORTADDR_2014",
        @"Address=Г. МОСКВА\nУЛ. ТВЕРСКАЯ, Д. 7, КВ. 12",
        @"Stamp=Г. ТВЕРЬ\nУЛ. СОВЕТСКАЯ, Д. 3\n05.06.1998",
        @"Stamp=Г. МОСКВА\nУЛ. ТВЕРСКАЯ, Д. 7, КВ. 12\n12.03.2015");

    private static readonly string Licence = QrDocs.Text(
        "DL_2014",
        "Last_name_ru=ИВАНОВ",
        "First_name_ru=ИВАН",
        "Middle_name_ru=ИВАНОВИЧ",
        "Birth_date=01.02.1980",
        "Licence_number=99 01 123456",
        "Issue_date=20.05.2019",
        "Expiration_date=20.05.2029",
        "Driver_class=B, C, CE");

    /// <summary>
    /// A letters-digits-letters plate and a tractor type make this the tractor; its masses lose
    /// their spaces and "кг" and become 18000 and 7800.
    /// </summary>
    private static readonly string Tractor = QrDocs.Text(
        "STS_2006",
        "Licence_number=99 10 123456",
        "Reg_number=А123ВС77",
        "Vehicle_make_ru=ВОЛЬВО FH",
        "Vehicle_make_en=VOLVO FH",
        "VIN=YV2RT40A8LB123456",
        "Vehicle_type=ГРУЗОВОЙ ТЯГАЧ СЕДЕЛЬНЫЙ",
        "Vehicle_category=C",
        "Max_mass=18 000 кг",
        "Curb_mass=7 800 кг",
        "Issue_date=10.10.2020");

    /// <summary>
    /// Without spaces, 9910 123456 equals the tractor's number 99 10 123456, so this back is titled
    /// as the tractor's back.
    /// </summary>
    private static readonly string TractorBack = QrDocs.Text(
        "STSBACK_2006",
        "Licence_number=9910 123456",
        "Last_name_ru=ООО»«ЛЕТО»",
        "Issue_organization_ru=МРЭО ГИБДД ГУ МВД РОССИИ ПО Г. МОСКВЕ",
        "Issue_date=10.10.2020");

    /// <summary>
    /// The "АВ 1234 77" plate and category O4 make this a trailer.
    /// </summary>
    private static readonly string Trailer = QrDocs.Text(
        "STS_2006",
        "Licence_number=99 11 654321",
        "Reg_number=АВ 1234 77",
        "Vehicle_make_ru=ШМИТЦ SKO 24",
        "VIN=WSM00000003123456",
        "Vehicle_type=ПОЛУПРИЦЕП ФУРГОН",
        "Vehicle_category=O4",
        "Max_mass=39 000",
        "Curb_mass=7 500",
        "Issue_date=11.11.2021");

    [Fact]
    public void QrDocumentsEndInTheCargoSummary()
    {
        string dir = TestSetup.TempDir();
        // Three passports appear, and the first has a zero in place of О in the surname. The two
        // correct copies outvote it, so the merged surname is ИВАНОВ.
        string[] paths =
        [
            QrDocs.Save(dir, "passport_1.png", QrDocs.Code(Passport.Replace("=ИВАНОВ\n", "=ИВАН0В\n"))),
            QrDocs.Save(dir, "sheet.png", QrDocs.Sheet2x2(Passport, Registration, Licence, Tractor)),
            QrDocs.Save(dir, "passport_2.jpg", QrDocs.Code(Passport)),
            QrDocs.SavePdf(dir, "sts.pdf", TractorBack, Trailer),
        ];

        Assert.All(paths, path => Assert.Null(InputPaths.ValidateForRun(path)));
        var (slices, read) = Recognize(paths);

        // Sheet parts are numbered down the left column and then down the right, which matches the
        // argument order of Sheet2x2. PDF pages are labelled "стр. n/m".
        Assert.Equal(
        [
            "passport_1.png: INTPASSPORT_2014",
            "sheet.png, часть 1/4: INTPASSPORT_2014",
            "sheet.png, часть 2/4: INTPASSPORTADDR_2014",
            "sheet.png, часть 3/4: DL_2014",
            "sheet.png, часть 4/4: STS_2006",
            "passport_2.jpg: INTPASSPORT_2014",
            "sts.pdf, стр. 1/2: STSBACK_2006",
            "sts.pdf, стр. 2/2: STS_2006",
        ], read);

        // The rest of RunBatchCore: backs titled, copies merged, backs titled again, the summary.
        StsBackMatcher.Apply(slices, [], []);
        var merged = DocumentMerge.MergeForCargo(slices).ToList();
        // The second pass runs on the merged list; the empty preview and row lists stand for a run
        // without a UI.
        StsBackMatcher.Apply(merged, [], []);

        Assert.Equal(
            """
            Ф.И.О.: ИВАНОВ ИВАН ИВАНОВИЧ

            Дата рождения: 01.02.1980

            Паспорт: 45 06 123456
            Кем выдан: ГУ МВД РОССИИ ПО Г. МОСКВЕ, код подразделения 770-001
            Когда выдан: 15.03.2005
            Пол: Муж.

            Адрес регистрации: Г. МОСКВА, УЛ. ТВЕРСКАЯ, Д. 7, КВ. 12, 12.03.2015
            Дата регистрации: 12.03.2015

            ВУ: 99 01 123456
            Дата выдачи ВУ: 20.05.2019
            Действительно до: 20.05.2029
            Категории ВУ (п. 9): B, C, CE

            СТС тягача:
            Номер СТС: 99 10 123456
            Госномер: А123ВС77
            Марка: ВОЛЬВО FH
            Марка (лат.): VOLVO FH
            VIN: YV2RT40A8LB123456
            Тип ТС / прицепа: ГРУЗОВОЙ ТЯГАЧ СЕДЕЛЬНЫЙ
            Категория ТС: C
            Технически допустимая макс масса, кг: 18000
            Масса в снаряженном состоянии, кг: 7800
            Дата регистрации: 10.10.2020

            СТС прицепа:
            Номер СТС: 99 11 654321
            Госномер: АВ 1234 77
            Марка: ШМИТЦ SKO 24
            VIN: WSM00000003123456
            Тип ТС / прицепа: ПОЛУПРИЦЕП ФУРГОН
            Категория ТС: O4
            Технически допустимая макс масса, кг: 39000
            Масса в снаряженном состоянии, кг: 7500
            Дата регистрации: 11.11.2021

            СТС тягача (оборотная):
            Номер СТС: 9910 123456
            Кем выдан: МРЭО ГИБДД ГУ МВД РОССИИ ПО Г. МОСКВЕ
            """.ReplaceLineEndings(Environment.NewLine),
            CargoText.Build(merged, new AppSettings()));
    }

    /// <summary>
    /// The frames of the paths recognised as RecognizerSession.RunBatchCore joins the stages, less
    /// the previews (WPF bitmaps), with its rule that only a result of a known type with at least
    /// one field makes a slice; also "label: document type" for each document read.
    /// </summary>
    internal static (List<DocSlice> Slices, List<string> Read) Recognize(params string[] paths)
    {
        // Must come before the Recognizer is built, because its constructor throws
        // DirectoryNotFoundException unless RDOCS_MODELS_ROOT names a folder containing
        // document_processing/models.
        ModelsRoot.Apply(ModelsRoot.TryFindRepositoryRoot()!);
        using Recognizer recognizer = new(Device.cpu, 1, OcrTier.None, true, true);
        var (frames, error) = FrameExpand.ExpandPaths(paths);
        Assert.Null(error);

        List<DocSlice> slices = [];
        List<string> read = [];
        // Counts per role run across the whole batch and number the STS titles: the first trailer
        // is "СТС прицепа", and a third would be "СТС прицепа (3)".
        Dictionary<StsVehicleRole, int> stsRoleCounts = [];
        foreach (ExpandedFrame frame in frames)
        {
            using var rgb = frame.Rgb;
            foreach (Results results in recognizer.RunFrame(rgb, new RunOptions()))
            {
                using var resultsDispose = results;
                // This is recorded before the filter below, so frames with no document (type NONE)
                // also appear in Read.
                read.Add($"{frame.SourceLabel}: {results.DocType}");
                string title = CargoFields.DocTypeRussian(results.DocType);
                if (CargoFields.SummaryKind(results.DocType) == SummaryDocKind.Sts)
                {
                    StsVehicleRole role = StsClassification.Role(results.Ocr);
                    stsRoleCounts[role] = stsRoleCounts.GetValueOrDefault(role) + 1;
                    // The role is counted before the empty-result check, so an STS without fields
                    // still uses up a number.
                    title = StsClassification.BlockTitle(role, stsRoleCounts[role]);
                }

                if (results.DocType == "NONE" || results.Ocr.Count == 0)
                    continue;
                var ocr = new Dictionary<string, string>(results.Ocr);
                if (CargoFields.SummaryKind(results.DocType) == SummaryDocKind.PassportAddr)
                    RegistrationFields.ApplyToOcr(results, ocr);
                // Conf comes from the view model; with QR reading each value is null.
                slices.Add(new DocSlice(
                    Guid.NewGuid().ToString("N"),
                    results.DocType,
                    $"{frame.SourceLabel} — {title}",
                    title,
                    ocr,
                    new Dictionary<string, string>(results.OcrNormalized),
                    Recognizer.BuildViewModel(results, false).Fields.ToDictionary(f => f.Name, f => f.Conf)));
            }
        }

        return (slices, read);
    }
}
