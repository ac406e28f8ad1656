namespace EvmeVan.Core.Enums;

/// <summary>
/// The item kinds under the names the services use; the values are those of EntityType.
/// </summary>
public enum ItemType
{
    Event = EntityType.Event,
    Room = EntityType.Room,
    Session = EntityType.Session,
    Presentation = EntityType.Presentation
}

/// <summary>
/// Item entity types as read by the import; the values are those of EntityType.
/// </summary>
public enum ItemEntityType
{
    Event = EntityType.Event
}

/// <summary>
/// Presentation-like item kinds; the values are those of EntityType.
/// </summary>
public enum PresentationType
{
    Poster = EntityType.Poster
}

/// <summary>
/// Values written into the int Deleted flag of items and people.
/// </summary>
public enum EntityStatus
{
    Live = 0,
    Deleted = 1
}

/// <summary>
/// Metadata kinds as read by the import; the values are those of EntityMetadataType.
/// </summary>
public enum MetadataEntityType
{
    ImportRun = EntityMetadataType.ImportRun
}

/// <summary>
/// Metadata kinds as read by station media; the values are those of EntityMetadataType.
/// </summary>
public enum MetadataType
{
    StationMedia = EntityMetadataType.StationMedia
}

/// <summary>
/// Entity type of tracking rows that describe an import rather than one entity. It sits after
/// the EntityType values, as the import tracking types (100 to 104) sit after Custom.
/// </summary>
public enum TrackingEntityType
{
    Import = 100
}

/// <summary>
/// How an import run was started: one entity type, or a flat file holding several.
/// </summary>
public enum ImportRunMode
{
    Single,
    Flat
}
