/*
 * Checks the input stage of a run: which paths are accepted, how paths expand into frames under a
 * 64-frame cap, how a white bed is cut into document crops, and how a registration page's stamps
 * and Address block become the registration fields. Each test writes into its own temporary
 * folder, and the last test reads its page through RecognitionTests.Recognize.
 */
using MiveRia.Desktop.Services;
using OpenCvSharp;

namespace MiveRia.Desktop.Tests;

public class FramesTests
{
    [Fact]
    public void InputPathsCheckExistenceThenExtension()
    {
        string dir = TestSetup.TempDir();
        string notes = Path.Combine(dir, "notes.txt");
        string scan = Path.Combine(dir, "SCAN.PDF");
        File.WriteAllText(notes, "");
        File.WriteAllText(scan, "");

        // Existence is checked before the extension, and SCAN.PDF passes, so the extension test
        // ignores case.
        Assert.Equal("Файл не найден.", InputPaths.ValidateForRun(Path.Combine(dir, "gone.png")));
        Assert.Equal("Формат файла не поддерживается.", InputPaths.ValidateForRun(notes));
        Assert.Null(InputPaths.ValidateForRun(scan));
    }

    [Fact]
    public void ExpansionIsCappedAt64FramesAndOneBadFileFailsTheRun()
    {
        string dir = TestSetup.TempDir();
        // A blank wide page splits into a left and a right half.
        using Mat blank = new(100, 360, MatType.CV_8UC3, Scalar.All(255));
        string wide = QrDocs.Save(dir, "wide.png", blank);
        string broken = Path.Combine(dir, "broken.png");
        File.WriteAllText(broken, "not an image");

        // Each wide page gives two frames, so 32 copies give exactly 64 frames and pass; 33 copies
        // give 66, and the whole expansion is refused with no frames at all.
        Assert.Equal(64, FrameExpand.ExpandPaths(Enumerable.Repeat(wide, 32).ToList()).Frames.Count);

        var (frames, error) = FrameExpand.ExpandPaths(Enumerable.Repeat(wide, 33).ToList());
        Assert.Empty(frames);
        Assert.Equal("Слишком много кадров (>64). Разбейте загрузку.", error);

        (frames, error) = FrameExpand.ExpandPaths([wide, broken]);
        Assert.Empty(frames);
        Assert.StartsWith("broken.png: ", error);

        (frames, error) = FrameExpand.ExpandPaths([wide, Path.Combine(dir, "gone.png")]);
        Assert.Empty(frames);
        Assert.Equal("Файл не найден.", error);
    }

    [Fact]
    public void DocumentsOnAWhiteBedAreCroppedLeftToRight()
    {
        Assert.Empty(RasterSplit.SplitRaster(new Mat()));

        using Mat bed = new(600, 900, MatType.CV_8UC3, Scalar.All(255));
        bed.Rectangle(new Rect(500, 120, 250, 250), Scalar.All(40), -1);
        bed.Rectangle(new Rect(60, 150, 300, 200), Scalar.All(40), -1);

        // 300×200 plus 16 on each side gives 332×232, and 250×250 gives 282×282; the left card
        // comes first even though it was drawn second.
        var parts = RasterSplit.SplitRaster(bed);
        // Each crop keeps a 16-pixel margin around its document.
        Assert.Equal([(332, 232), (282, 282)], parts.Select(p => (p.Cols, p.Rows)));
    }

    [Fact]
    public void RegistrationTakesTheCurrentStampThenTheAddressBlock()
    {
        Assert.Equal("a, b, c", RegistrationFields.FormatAddressForDisplay("a\n b \n\nc"));
        Assert.Equal("12.03.2015", RegistrationFields.ExtractRegistrationDate("[рукопись]\nг. Москва, д. 7\nЗарегистрирован 12.03.2015"));
        Assert.Null(RegistrationFields.ExtractRegistrationDate("г. Москва, д. 7, кв. 12"));

        string dir = TestSetup.TempDir();
        // Each call overwrites the same page.png, recognises it and returns the single slice's
        // fields after RegistrationFields has rewritten them.
        Dictionary<string, string> Read(params string[] fields)
        {
            string text = QrDocs.Text("INTPASSPORTADDR_2014", fields);
            return RecognitionTests.Recognize(QrDocs.Save(dir, "page.png", QrDocs.Code(text))).Slices.Single().Ocr;
        }

        // A current stamp without a date takes the date from the Address block.
        var ocr = Read(@"Stamp=г. Тверь\n01.01.1999", @"Stamp=г. Москва\nул. Тверская, д. 7", @"Address=г. Москва\n01.02.2003");
        // Only the last stamp counts, so the Tver stamp is ignored; the Moscow stamp has no date,
        // so 01.02.2003 comes from the Address block.
        Assert.Equal(("г. Москва, ул. Тверская, д. 7", "01.02.2003"), (ocr["Registration_address"], ocr["Registration_date"]));

        // With no stamp, the Address block is the address.
        ocr = Read(@"Address=г. Тверь\nул. Советская, д. 3\n05.06.1998");
        Assert.Equal(("г. Тверь,ул. Советская, д. 3,05.06.1998", "05.06.1998"), (ocr["Registration_address"], ocr["Registration_date"]));
    }
}
