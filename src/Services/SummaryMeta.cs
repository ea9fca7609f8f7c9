/*
 * Catalog of summary lines: each has an id and a Russian title, and the order of All is the order
 * CatalogOrder returns. DefaultEnabled holds 24 of the 30 catalog ids, leaving off every back-side
 * STS line except the number and issuer. SectionKey groups ids into sections by prefix.
 */
using System.Collections.Generic;
using System.Linq;

namespace MiveRia.Desktop.Services;

/// <summary>
/// Id is the stable key used in enabled sets; Title is the label shown to the user.
/// </summary>
public sealed record SummaryLineDef(string Id, string Title);

public static class SummaryLineCatalog
{
    /// <summary>
    /// Returns a new set on each call, so a caller may change it without affecting later defaults.
    /// </summary>
    public static HashSet<string> DefaultEnabled() =>
    [
        "driver_fio",
        "birth_date",
        "passport_number",
        "passport_issued_by",
        "passport_issue_date",
        "passport_sex",
        "passport_reg_address",
        "passport_reg_date",
        "dl_number",
        "dl_issue_date",
        "dl_expiry",
        "dl_class",
        "sts_number",
        "sts_plate",
        "sts_make",
        "sts_make_en",
        "sts_vin",
        "sts_type",
        "sts_category",
        "sts_max_mass",
        "sts_curb_mass",
        "sts_reg_date",
        "stsback_number",
        "stsback_issued_by",
    ];

    /// <summary>
    /// Builds a new list on each call, in the declaration order of All.
    /// </summary>
    public static IReadOnlyList<string> CatalogOrder() =>
        All.Select(x => x.Id).ToList();

    /// <summary>
    /// Linear scan with ordinal string equality.
    /// </summary>
    public static bool IsKnown(string id) => All.Any(x => x.Id == id);

    /// <summary>
    /// The registration ids are tested before the "passport_" prefix so they land in their own
    /// section rather than "passport". An id matching no rule is its own section key.
    /// </summary>
    public static string SectionKey(string id)
    {
        if (id == "driver_fio") return "driver";
        if (id == "birth_date") return "birth";
        if (id == "passport_reg_address" || id == "passport_reg_date") return "registration";
        if (id.StartsWith("passport_", StringComparison.Ordinal)) return "passport";
        if (id.StartsWith("dl_", StringComparison.Ordinal)) return "dl";
        if (id.StartsWith("stsback_", StringComparison.Ordinal)) return "stsback";
        if (id.StartsWith("sts_", StringComparison.Ordinal)) return "sts";
        return id;
    }

    /// <summary>
    /// Declaration order here is the display order of the catalog.
    /// </summary>
    public static IReadOnlyList<SummaryLineDef> All { get; } =
    [
        new("driver_fio", "Ф.И.О. (одной строкой)"),
        new("birth_date", "Дата рождения"),
        new("passport_number", "Паспорт: серия и номер"),
        new("passport_issued_by", "Паспорт: кем выдан и код подразделения"),
        new("passport_issue_date", "Паспорт: дата выдачи"),
        new("passport_sex", "Пол"),
        new("passport_reg_address", "Паспорт: адрес регистрации"),
        new("passport_reg_date", "Паспорт: дата регистрации"),
        new("dl_number", "Водительское удостоверение: номер"),
        new("dl_issue_date", "ВУ: дата выдачи"),
        new("dl_expiry", "ВУ: действительно до"),
        new("dl_class", "ВУ: категории (п. 9)"),
        new("sts_number", "СТС: номер"),
        new("sts_plate", "СТС: госномер"),
        new("sts_make", "СТС: марка"),
        new("sts_make_en", "СТС: марка (лат.)"),
        new("sts_vin", "СТС: VIN"),
        new("sts_type", "СТС: тип ТС / прицепа"),
        new("sts_category", "СТС: категория ТС"),
        new("sts_max_mass", "СТС: технически допустимая макс масса, кг"),
        new("sts_curb_mass", "СТС: масса в снаряженном состоянии, кг"),
        new("sts_reg_date", "СТС: дата регистрации"),
        new("stsback_number", "СТС (оборот): номер"),
        new("stsback_issued_by", "СТС (оборот): кем выдан"),
        new("stsback_owner", "СТС (оборот): собственник (владелец)"),
        new("stsback_address", "СТС (оборот): адрес собственника"),
        new("stsback_marks", "СТС (оборот): особые отметки"),
        new("stsback_power", "СТС (оборот): мощность, кВт / л.с."),
        new("stsback_org_code", "СТС (оборот): код подразделения ГИБДД"),
        new("stsback_issue_date", "СТС (оборот): дата выдачи"),
    ];
}
