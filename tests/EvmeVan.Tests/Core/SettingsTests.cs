/*
 * Checks the configuration classes' validation, which collects every error into a list or throws
 * depending on the class. It also checks helpers that derive routes, connection strings, paths,
 * extension lists and byte sizes from settings values.
 */
using EvmeVan.Core.Configuration;
using EvmeVan.Core.Enums;

namespace EvmeVan.Tests.Core;

public class SettingsTests
{
    [Fact]
    public void AppSettings_validate_collects_every_error_and_normalises_route()
    {
        // Default settings pass with an empty error list.
        Assert.True(new AppSettings().Validate(out var none));
        Assert.Empty(none);

        var bad = new AppSettings { DefaultRoute = "admin", UpdateCheckIntervalHours = 0, SessionTimeoutMinutes = -1 };
        Assert.False(bad.Validate(out var errors));
        // Each of the three bad values contributes exactly one error.
        Assert.Equal(3, errors.Count);
        // The route gains a leading slash and is trimmed and lower-cased, so " Room" becomes
        // "/room". A whitespace event code falls back to "DEFAULT".
        Assert.Equal("/admin", bad.GetNormalizedDefaultRoute());
        Assert.Equal("/room", new AppSettings { DefaultRoute = " Room" }.GetNormalizedDefaultRoute());
        Assert.Equal("DEFAULT", new AppSettings { EventCode = " " }.GetEventCodeOrDefault());
    }

    [Fact]
    public void DatabaseSettings_paths_and_validation()
    {
        var db = new DatabaseSettings { BasePath = "/data", FileName = "ev.db" };

        // The cache mode follows CacheSize: the default gives Shared and 10 gives Private. An
        // explicit ConnectionString is returned unchanged.
        Assert.Equal("Data Source=/data/ev.db;Cache=Shared", db.GetConnectionString());
        Assert.Equal("Data Source=/data/ev.db;Cache=Private", new DatabaseSettings { BasePath = "/data", FileName = "ev.db", CacheSize = 10 }.GetConnectionString());
        Assert.Equal("Data Source=x", new DatabaseSettings { ConnectionString = "Data Source=x" }.GetConnectionString());
        // Backup names are the base file name plus the time formatted yyyyMMdd_HHmmss, placed in a
        // backups folder under BasePath.
        Assert.Equal("/data/backups/ev_backup_20240102_030405.db", db.GetBackupPath(new DateTime(2024, 1, 2, 3, 4, 5)));
        db.Validate();
        // DatabaseSettings reports failures by throwing, unlike the classes above that return
        // false with an error list.
        Assert.Throws<InvalidOperationException>(() => new DatabaseSettings { CacheSize = 0 }.Validate());
        Assert.Throws<InvalidOperationException>(() => new DatabaseSettings { PageSize = 65537 }.Validate());
    }

    [Fact]
    public void FileStorageSettings_paths_extensions_and_size()
    {
        var files = new FileStorageSettings { FilesBasePath = "files", PhotosPath = "/abs/photos", AllowedExtensions = "pdf, .KEY" };

        // A relative path is expected under /app, and an absolute one is kept. Extensions gain a
        // leading period and keep their case.
        Assert.Equal("/app/files/files", files.GetPresentationsFullPath());
        Assert.Equal("/abs/photos", files.GetPhotosFullPath());
        Assert.Equal(new[] { ".pdf", ".KEY" }, files.GetAllowedExtensionsArray());
        // Matching ignores case and a missing period. A whitespace extension is rejected.
        Assert.True(files.IsExtensionAllowed("key"));
        Assert.False(files.IsExtensionAllowed(" "));
        // The multiplication is done in long: 3000 MB is 3,145,728,000 bytes, above the int
        // maximum.
        Assert.Equal(3000L * 1024 * 1024, new FileStorageSettings { MaxFileSizeMB = 3000 }.GetMaxFileSizeBytes());
    }

    [Fact]
    public void FileSettings_validate_extensions_and_formats()
    {
        Assert.True(new FileSettings().Validate(out _));

        // Each of the four settings adds one error. An extension without a leading period is
        // reported by name.
        var bad = new FileSettings { AllowedExtensions = ".pptx,pdf", ChecksumAlgorithm = "CRC", ThumbnailWidth = 10, EnableVirusScanning = true };
        Assert.False(bad.Validate(out var errors));
        Assert.Equal(4, errors.Count);
        Assert.Contains("File extension 'pdf' must start with a period (.)", errors);

        var files = new FileSettings();
        // Unlike FileStorageSettings, FileSettings requires the period but ignores case.
        Assert.True(files.IsExtensionAllowed(".PPTX"));
        Assert.False(files.IsExtensionAllowed("pptx"));
        // ".odp" maps to Other, while ".doc" maps to Unknown.
        Assert.Equal(FileFormat.Other, files.GetFileFormat(".odp"));
        Assert.Equal(FileFormat.Unknown, files.GetFileFormat(".doc"));
    }

    [Fact]
    public void KioskSettings_validate_only_when_enabled_and_sections()
    {
        // A disabled kiosk skips validation, so even a negative delay passes.
        Assert.True(new KioskSettings { CursorHideDelaySeconds = -5 }.Validate(out _));

        var kiosk = new KioskSettings { Enabled = true, UnlockPassword = "1234" };
        Assert.True(kiosk.Validate(out _));

        // This gives two errors: one for the warning time and one for the missing password.
        kiosk.ResetWarningSeconds = 300;
        kiosk.UnlockPassword = null;
        Assert.False(kiosk.Validate(out var errors));
        Assert.Equal(2, errors.Count);

        // With no AllowedSections every section is allowed. Once set, a name is matched against
        // the comma-separated list ignoring case.
        Assert.True(kiosk.IsSectionAllowed("Anything"));
        kiosk.AllowedSections = "Preview, Room";
        Assert.True(kiosk.IsSectionAllowed("room"));
        Assert.False(kiosk.IsSectionAllowed("Admin"));
    }

    [Theory]
    [InlineData("LastWriteWins", 300, true)]
    [InlineData("lastwritewins", 300, false)]
    [InlineData("Manual", -1, false)]
    public void SyncSettings_validate(string strategy, int interval, bool valid)
    {
        // The strategy name is case-sensitive, and a negative interval fails.
        var sync = new SyncSettings { DefaultConflictResolution = strategy, IntervalSeconds = interval };
        Assert.Equal(valid, sync.Validate(out _));
    }
}
