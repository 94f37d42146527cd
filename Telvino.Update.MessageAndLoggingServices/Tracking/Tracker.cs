namespace Telvino.Update.MessageAndLoggingServices.Tracking;

/// <summary>
/// Numeric values are given explicitly; keep them unchanged when adding members so stored or sent
/// numbers keep their meaning.
/// </summary>
public enum TrackerTraces
{
    // Base Traces
    ToolbarVersion = 0,
    TimeStamp = 1, // DateTime
    FileName = 2,
    ProjectName = 3,
    ProjectLocation = 4,
    UserEmailAddress = 5,

    // Command/ClickButton-Specific traces
    CommandName = 6,

    // FamilyPlacement-Specific Traces
    FamilyName = 7,
    SystemType = 8,
    Category = 9,
    CategoryType = 10,
    CategorySubtype = 11,
    UserFamilyImageLink = 12,

    // AddUserFamilies-Specific traces
    UniqueAutodeskCode = 13,
}

/// <summary>
/// Values follow declaration order, so inserting a member in the middle shifts the numbers of later
/// ones.
/// </summary>
public enum TracerEvents
{
    PluginLaunched, // ButtonPluginStarted
    ToolbarClicked, // Any Option in Toolbar
    FamilyInsertStarted, // Any family placement
    AddedUserFamily, // User Added Family
}
