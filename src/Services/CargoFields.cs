/*
 * Maps recognized document type codes and field names to Russian display text, and decides which
 * recognized fields count as cargo fields for each document family. Type codes are matched by
 * substring or prefix tests whose order matters, because shorter codes such as INTPASSPORT, DL and
 * STS are contained in longer ones such as INTPASSPORTADDR, DLBACK and STSBACK. Field-level checks
 * use the family from Labels.BaseDocType, while DocTypeRussian and SummaryKind test the
 * upper-cased raw code. Small helpers extract digits, translate verification statuses and hand STS
 * front titles to StsClassification.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RussianDocs.DocumentProcessing.ViewModel;

namespace MiveRia.Desktop.Services;

public static class CargoFields
{
    /// <summary>
    /// Per-family whitelists used by IsCargoField; all compare ordinally and case-sensitively, and
    /// one name such as Issue_date can sit in several sets.
    /// </summary>
    private static readonly HashSet<string> PassportFields = new(StringComparer.Ordinal)
    {
        "Last_name_ru",
        "First_name_ru",
        "Middle_name_ru",
        "Birth_date",
        "Sex_ru",
        "Licence_number",
        "Issue_organization_ru",
        "Issue_organisation_code",
        "Issue_date"
    };

    /// <summary>
    /// The registration set holds only address fields, so name and birth fields are not cargo
    /// fields for that family.
    /// </summary>
    private static readonly HashSet<string> PassportAddrFields = new(StringComparer.Ordinal)
    {
        "Registration_address",
        "Registration_date",
        "Address_has_handwritten"
    };

    private static readonly HashSet<string> DlFields = new(StringComparer.Ordinal)
    {
        "Last_name_ru",
        "First_name_ru",
        "Middle_name_ru",
        "Birth_date",
        "Licence_number",
        "Issue_date",
        "Expiration_date",
        "Driver_class"
    };

    private static readonly HashSet<string> StsFields = new(StringComparer.Ordinal)
    {
        "Licence_number",
        "Reg_number",
        "Vehicle_make_ru",
        "Vehicle_make_en",
        "VIN",
        "Vehicle_type",
        "Vehicle_category",
        "Max_mass",
        "Curb_mass",
        "Issue_date"
    };

    /// <summary>
    /// Used for STSBACK families, which IsCargoField tests before STS because STS is a prefix of
    /// STSBACK.
    /// </summary>
    private static readonly HashSet<string> StsBackFields = new(StringComparer.Ordinal)
    {
        "Last_name_ru",
        "First_name_ru",
        "Middle_name_ru",
        "Licence_number",
        "Issue_organization_ru",
        "Issue_organisation_code",
        "Issue_date",
        "Living_region_ru",
        "House_number",
        "Building_number",
        "Apartment_number",
        "Special_marks",
        "Engine_power"
    };

    /// <summary>
    /// Null, empty and NONE all mean not recognized. Other codes are upper-cased and tested longest
    /// first, so INTPASSPORTADDR wins over INTPASSPORT. Example: dl_back has no DLBACK but contains
    /// DL and BACK, so it gets the back-side licence title. Codes that match nothing are returned
    /// unchanged.
    /// </summary>
    public static string DocTypeRussian(string docType)
    {
        if (string.IsNullOrEmpty(docType) || docType == "NONE")
            return "Документ не распознан";

        var u = docType.ToUpperInvariant();
        if (u.Contains("INTPASSPORTADDR", StringComparison.Ordinal))
            return "Паспорт РФ (регистрация)";
        if (u.Contains("INTPASSPORT", StringComparison.Ordinal))
            return "Паспорт РФ";
        if (u.Contains("DLBACK", StringComparison.Ordinal))
            return "Водительское удостоверение (оборотная)";
        if (u.Contains("DL", StringComparison.Ordinal))
            return u.Contains("BACK", StringComparison.Ordinal)
                ? "Водительское удостоверение (оборотная)"
                : "Водительское удостоверение";
        if (u.Contains("STSBACK", StringComparison.Ordinal))
            return "СТС (оборотная)";
        if (u.Contains("STS", StringComparison.Ordinal))
            return u.Contains("BACK", StringComparison.Ordinal)
                ? "СТС (оборотная)"
                : "СТС (лицевая)";
        if (u.Contains("EXTPASSPORTBIO", StringComparison.Ordinal))
            return "Загранпаспорт (био)";
        if (u.Contains("EXTPASSPORT", StringComparison.Ordinal))
            return "Загранпаспорт";
        if (u.Contains("SNILS", StringComparison.Ordinal))
            return "СНИЛС";
        return docType;
    }

    public static string Family(string docType) => Labels.BaseDocType(docType);

    /// <summary>
    /// Unlike DocTypeRussian, this test is case-sensitive and uses family prefixes, with an extra
    /// raw-code check for INTPASSPORTADDR. A family that starts with none of these prefixes makes
    /// every field false.
    /// </summary>
    public static bool IsCargoField(string fieldName, string docType)
    {
        var family = Family(docType);
        if (family.StartsWith("INTPASSPORTADDR", StringComparison.Ordinal)
            || docType.Contains("INTPASSPORTADDR", StringComparison.Ordinal))
            return PassportAddrFields.Contains(fieldName);
        if (family.StartsWith("INTPASSPORT", StringComparison.Ordinal))
            return PassportFields.Contains(fieldName);
        if (family.StartsWith("STSBACK", StringComparison.Ordinal))
            return StsBackFields.Contains(fieldName);
        if (family.StartsWith("STS", StringComparison.Ordinal))
            return StsFields.Contains(fieldName);
        // DLBACK also starts with DL, so both licence sides share DlFields.
        if (family.StartsWith("DLBACK", StringComparison.Ordinal) || family.StartsWith("DL", StringComparison.Ordinal))
            return DlFields.Contains(fieldName);
        return false;
    }

    /// <summary>
    /// Shared names get family-specific labels. Licence_number becomes the passport, licence or STS
    /// number label, and otherwise stays the raw name. For Issue_date, STSBACK is tested before
    /// STS, so the back side gets the plain issue-date label and the front gets the
    /// registration-date label. Unknown field names come back as given.
    /// </summary>
    public static string FieldLabelRussian(string fieldName, string docType)
    {
        var family = Family(docType);
        return fieldName switch
        {
            "Last_name_ru" => "Фамилия",
            "First_name_ru" => "Имя",
            "Middle_name_ru" => "Отчество",
            "Birth_date" => "Дата рождения",
            "Sex_ru" => "Пол",
            "Registration_address" => "Адрес регистрации",
            "Registration_date" => "Дата регистрации",
            "Address_has_handwritten" => "Есть рукописные строки",
            "Issue_organization_ru" => "Кем выдан",
            "Issue_organisation_code" => family.StartsWith("STS", StringComparison.Ordinal)
                ? "Код подразделения ГИБДД"
                : "Код подразделения",
            "Reg_number" => "Госномер",
            "Vehicle_make_ru" => "Марка",
            "Vehicle_make_en" => "Марка (лат.)",
            "VIN" => "VIN",
            "Vehicle_type" => "Тип ТС / прицепа",
            "Vehicle_category" => "Категория ТС",
            "Driver_class" => "Категории ВУ (п. 9)",
            "Max_mass" => "Технически допустимая макс масса, кг",
            "Curb_mass" => "Масса в снаряженном состоянии, кг",
            "Licence_number" => family.StartsWith("INTPASSPORT", StringComparison.Ordinal)
                ? "Серия и номер паспорта"
                : family.StartsWith("DL", StringComparison.Ordinal)
                    ? "Номер ВУ"
                    : family.StartsWith("STS", StringComparison.Ordinal)
                        ? "Номер СТС"
                        : fieldName,
            "Living_region_ru" => "Адрес собственника",
            "House_number" => "Дом",
            "Building_number" => "Корпус",
            "Apartment_number" => "Квартира",
            "Special_marks" => "Особые отметки",
            "Engine_power" => "Мощность, кВт / л.с.",
            "Issue_date" => family.StartsWith("INTPASSPORT", StringComparison.Ordinal)
                ? "Дата выдачи паспорта"
                : family.StartsWith("DL", StringComparison.Ordinal)
                    ? "Дата выдачи ВУ"
                    : family.StartsWith("STSBACK", StringComparison.Ordinal)
                        ? "Дата выдачи"
                        : family.StartsWith("STS", StringComparison.Ordinal)
                            ? "Дата регистрации"
                            : fieldName,
            "Expiration_date" => "Действительно до",
            _ => fieldName
        };
    }

    /// <summary>
    /// Uses the same longest-first order as DocTypeRussian, but any code containing DL or STS
    /// together with BACK counts as a back side. Example: STS_BACK gives StsBack, while EXTPASSPORT
    /// and SNILS fall through to Other.
    /// </summary>
    public static SummaryDocKind SummaryKind(string docType)
    {
        var u = docType.ToUpperInvariant();
        if (u.Contains("INTPASSPORTADDR", StringComparison.Ordinal))
            return SummaryDocKind.PassportAddr;
        if (u.Contains("INTPASSPORT", StringComparison.Ordinal))
            return SummaryDocKind.Passport;
        if (u.Contains("DLBACK", StringComparison.Ordinal)
            || (u.Contains("DL", StringComparison.Ordinal) && u.Contains("BACK", StringComparison.Ordinal)))
            return SummaryDocKind.DlBack;
        if (u.Contains("DL", StringComparison.Ordinal))
            return SummaryDocKind.Dl;
        if (u.Contains("STSBACK", StringComparison.Ordinal)
            || (u.Contains("STS", StringComparison.Ordinal) && u.Contains("BACK", StringComparison.Ordinal)))
            return SummaryDocKind.StsBack;
        if (u.Contains("STS", StringComparison.Ordinal))
            return SummaryDocKind.Sts;
        return SummaryDocKind.Other;
    }

    /// <summary>
    /// Keeps only ASCII 0-9, so other digit characters are dropped. Returns null for null or blank
    /// input and when no digit remains. Example: "12 500 kg" gives 12500.
    /// </summary>
    public static string? DigitsOnly(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            if (ch is >= '0' and <= '9')
                sb.Append(ch);
        }
        return sb.Length == 0 ? null : sb.ToString();
    }

    /// <summary>
    /// Only these two field names count as mass fields.
    /// </summary>
    public static bool IsMassField(string fieldName) =>
        fieldName is "Max_mass" or "Curb_mass";

    /// <summary>
    /// Maps the three known codes and passes any other string through; a null status reaches the
    /// discard arm, where ?? turns it into the unchecked label.
    /// </summary>
    public static string StatusRussian(string status) =>
        status switch
        {
            "verified" => "Проверено",
            "mismatch" => "Несовпадение",
            "unchecked" => "Не проверено",
            _ => status ?? "Не проверено"
        };

    /// <summary>
    /// Both the role detection from the OCR values and the title text come from StsClassification;
    /// duplicateIndex is passed through unchanged.
    /// </summary>
    public static string StsFrontTitleRu(IReadOnlyDictionary<string, string> ocr, int duplicateIndex)
    {
        var role = StsClassification.Role(ocr);
        return StsClassification.BlockTitle(role, duplicateIndex);
    }
}
