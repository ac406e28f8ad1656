using System.Security.Cryptography;
using System.Text;
using EvmeVan.Core.Configuration;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Models;
using EvmeVan.Core.Services;
using EvmeVan.Core.Services.Implementations;
using EvmeVan.Core.Services.Thumbnail;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SkiaSharp;

namespace EvmeVan.Tests.Core;

public class FileServicesTests : IDisposable
{
    private readonly TestDatabase _db = new();
    private readonly string _root;
    private readonly ItemRepository _items;
    private readonly EntityMetadataRepository _metadata;
    private readonly TrackingRepository _tracking;
    private readonly TrackingWriter _writer;

    public FileServicesTests()
    {
        _root = Directory.CreateDirectory(Path.Combine(_db.Folder, "storage")).FullName;
        _items = new ItemRepository(_db.Factory);
        _metadata = new EntityMetadataRepository(_db.Factory);
        _tracking = new TrackingRepository(_db.Factory);
        _writer = new TrackingWriter(_tracking);
    }

    public void Dispose() => _db.Dispose();

    private static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>A PNG of the given size in one colour.</summary>
    internal static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.SteelBlue);
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>A one-page PDF (400x300 pt, one filled rectangle) with a correct xref table.</summary>
    internal static byte[] OnePagePdf()
    {
        const string content = "0 0 1 rg 50 50 300 200 re f";
        var objects = new[]
        {
            "<</Type/Catalog/Pages 2 0 R>>",
            "<</Type/Pages/Kids[3 0 R]/Count 1>>",
            "<</Type/Page/Parent 2 0 R/MediaBox[0 0 400 300]/Contents 4 0 R>>",
            $"<</Length {content.Length}>>\nstream\n{content}\nendstream",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<</Size {objects.Length + 1}/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    [Fact]
    public async Task StationMedia_set_resolve_and_clear_follow_session_over_room_over_event()
    {
        var settings = new FileStorageSettings { BasePath = _root };
        var service = new StationMediaService(_metadata, Options.Create(settings), _writer);
        byte[] a = [1, 2, 3], b = [4, 5], c = [6];

        await service.SetAsync("CONF", "ev1", EntityType.Event, StationMediaSlot.RoomBackground, "event.PNG", new MemoryStream(a));
        await service.SetAsync("CONF", "ev1", EntityType.Event, StationMediaSlot.RoomLogo, "logo.png", new MemoryStream(a));
        await service.SetAsync("CONF", "r1", EntityType.Room, StationMediaSlot.RoomBackground, "room.jpg", new MemoryStream(b));
        var set = await service.SetAsync("CONF", "s1", EntityType.Session, StationMediaSlot.RoomBackground, "session.png", new MemoryStream(c));
        // Setting the same slot again replaces the row in place.
        await service.SetAsync("CONF", "s1", EntityType.Session, StationMediaSlot.RoomBackground, "session2.png", new MemoryStream(c));

        Assert.Equal($"/api/stationmedia/CONF/{Hex(c)}.png", set.Uri);
        Assert.True(File.Exists(Path.Combine(_root, "files", "CONF", "media", $"{Hex(a)}.png")));
        Assert.Single(Directory.GetFiles(service.GetMediaDirectory("CONF"), $"{Hex(a)}*"));
        Assert.Single(await service.GetForEntityAsync("s1"), m => m.FileName == "session2.png");

        var all = await service.ResolveAsync("CONF", "r1", "s1");
        Assert.Equal(new[] { "RoomBackground:Session", "RoomLogo:Event" }, all.Select(m => $"{m.Slot}:{m.Source}"));
        Assert.Equal("Room", (await service.ResolveAsync("CONF", "r1")).First().Source);
        Assert.Equal("Event", (await service.ResolveAsync("CONF")).First().Source);

        Assert.True(await service.ClearAsync("s1", StationMediaSlot.RoomBackground));
        Assert.False(await service.ClearAsync("s1", StationMediaSlot.RoomBackground));
        Assert.Equal("Room", (await service.ResolveAsync("CONF", "r1", "s1")).First().Source);

        // Station media rows are mirrored to the local edge: 4 creates, 1 update, 1 delete.
        var rows = (await _tracking.GetByEventCodeAsync("CONF")).Where(t => t.EntityTypeName == EntityMetadataTracking.EntityTypeName);
        Assert.Equal(6, rows.Count());
    }

    [Theory]
    [InlineData("run.exe")]
    [InlineData("noextension")]
    public async Task StationMedia_refuses_other_file_types_and_stores_nothing(string fileName)
    {
        var service = new StationMediaService(_metadata, Options.Create(new FileStorageSettings { BasePath = _root }));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.SetAsync("CONF", "ev1", EntityType.Event, StationMediaSlot.RoomLogo, fileName, new MemoryStream([1])));
        Assert.Empty(await service.GetForEntityAsync("ev1"));
        Assert.False(Directory.Exists(service.GetMediaDirectory("CONF")));
    }

    [Fact]
    public async Task ENameConfig_saves_per_room_and_reads_back()
    {
        await _items.InsertAsync(new Item { Id = "r1", EventCode = "CONF", EntityType = (int)EntityType.Room, EntityTypeName = "Room", Title = "Hall A", InternalCodeStr = "R-L06-001" });
        var service = new ENameConfigService(_metadata, _items, _writer);

        Assert.Null(await service.GetConfigAsync("CONF", "R-L06-001"));
        await service.SaveConfigAsync("CONF", "R-L06-001", new ENameConfig { BgColor = "#000", BgImagePath = "/bg.png" }, "L06");
        await service.SaveConfigAsync("CONF", "R-L06-001", new ENameConfig { BgColor = "#fff", Orientation = "Portrait" }, "L06");

        var config = await service.GetConfigAsync("CONF", "R-L06-001");
        Assert.Equal(("#fff", null, "Portrait"), (config!.BgColor, config.BgImagePath, config.Orientation));
        var row = (await _metadata.GetByParentEntityIdAndTypeAsync("r1", (int)EntityMetadataType.ENameConfig)).Single();
        Assert.Equal((EntityType.Room, "L06"), ((EntityType)row.EntityType, row.ServerCode));
        Assert.Equal(2, (await _tracking.GetByParentEntityIdAsync(row.Id)).Count());
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SaveConfigAsync("CONF", "R-X", new ENameConfig(), "L06"));
    }

    [Fact]
    public async Task Thumbnails_of_a_png_and_of_page_one_of_a_pdf()
    {
        var service = new ThumbnailService(NullLogger<ThumbnailService>.Instance);
        var png = Path.Combine(_root, "photo.png");
        var pdf = Path.Combine(_root, "deck.pdf");
        await File.WriteAllBytesAsync(png, Png(300, 200));
        await File.WriteAllBytesAsync(pdf, OnePagePdf());

        var result = await service.GenerateThumbnailAsync(png, Path.Combine(_root, "thumbs"));
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal((200, 133, ThumbnailSize.Medium), (result.Width, result.Height, result.Size));
        using (var jpeg = SKBitmap.Decode(result.ThumbnailPath))
            Assert.Equal((200, 133), (jpeg.Width, jpeg.Height));

        var pdfResult = await service.GenerateThumbnailAsync(pdf, Path.Combine(_root, "thumbs"), ThumbnailSize.Small);
        Assert.True(pdfResult.Success, pdfResult.ErrorMessage);
        Assert.Equal((120, 90), (pdfResult.Width, pdfResult.Height));

        var folderThumb = await service.GenerateFolderThumbAsync(pdf);
        Assert.Equal(Path.Combine(_root, "thumb.png"), folderThumb);
        using var thumb = SKBitmap.Decode(folderThumb);
        Assert.Equal((512, 384), (thumb.Width, thumb.Height));
        // The blue rectangle of the page shows in the middle of the thumbnail.
        Assert.Equal(SKColors.Blue, thumb.GetPixel(256, 192));
    }

    [Theory]
    [InlineData("missing.png", "Source file not found")]
    [InlineData("notes.txt", "not supported")]
    [InlineData("broken.png", "Failed to decode image")]
    public async Task Thumbnail_failures_are_results_not_exceptions(string name, string error)
    {
        var service = new ThumbnailService(NullLogger<ThumbnailService>.Instance);
        var path = Path.Combine(_root, name);
        if (name != "missing.png") await File.WriteAllTextAsync(path, "not an image");

        var result = await service.GenerateThumbnailAsync(path, Path.Combine(_root, "thumbs"));

        Assert.False(result.Success);
        Assert.Contains(error, result.ErrorMessage);
        Assert.Null(await service.GenerateFolderThumbAsync(path));
    }

    [Fact]
    public async Task FileSync_hashes_verifies_and_cleans_up_old_files()
    {
        var service = new FileSyncService(NullLogger<FileSyncService>.Instance, fileStorageSettings: new FileStorageSettings { BasePath = _root });
        var path = Path.Combine(_root, "a.bin");
        byte[] bytes = [1, 2, 3, 4];
        await File.WriteAllBytesAsync(path, bytes);

        Assert.Equal(Hex(bytes).ToUpperInvariant(), await service.ComputeFileHashAsync(path));
        Assert.True(await service.VerifyFileIntegrityAsync(path, Hex(bytes)));
        Assert.False(await service.VerifyFileIntegrityAsync(path, Hex([9])));
        Assert.False(await service.VerifyFileIntegrityAsync(Path.Combine(_root, "gone.bin"), Hex(bytes)));
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.ComputeFileHashAsync(Path.Combine(_root, "gone.bin")));
        Assert.Null(await service.GetFileInfoAsync(Path.Combine(_root, "gone.bin")));

        var reference = await service.CreateFileReferenceAsync(path, "Presentation");
        Assert.Equal((true, Convert.ToBase64String(bytes), 4L), (reference!.IsEmbedded, reference.EmbeddedContent, reference.FileSize));
        Assert.Equal(4L, await service.GetTotalStorageSizeAsync());

        var old = Path.Combine(_root, "old.bin");
        await File.WriteAllBytesAsync(old, bytes);
        File.SetLastAccessTimeUtc(old, DateTime.UtcNow.AddDays(-91));
        File.SetLastAccessTimeUtc(path, DateTime.UtcNow.AddDays(-89));
        Assert.Equal(1, await service.CleanupOrphanedFilesAsync());
        Assert.Equal((false, true), (File.Exists(old), File.Exists(path)));
    }
}
