namespace MiveRia.Desktop.Services;

/// <summary>Document kinds the cargo summary tells apart; see CargoFields.SummaryKind.</summary>
public enum SummaryDocKind
{
    Passport,
    PassportAddr,
    Dl,
    DlBack,
    Sts,
    StsBack,
    Other,
}

/// <summary>The vehicle an STS belongs to; see StsClassification.Role.</summary>
public enum StsVehicleRole
{
    Tractor,
    Trailer,
}
