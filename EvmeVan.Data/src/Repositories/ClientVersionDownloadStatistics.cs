/*
 * Holds per-version download figures as a plain property bag with no logic; the first and last
 * download times are nullable, so either can be absent.
 */
using System;
using Dapper;
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories
{
    public class ClientVersionDownloadStatistics
    {
        public string VersionId { get; set; }
        public string Version { get; set; }
        public string Platform { get; set; }
        public string Channel { get; set; }
        public int DownloadCount { get; set; }
        public DateTime? FirstDownloadedAtUtc { get; set; }
        public DateTime? LastDownloadedAtUtc { get; set; }
        public bool IsActive { get; set; }
    }
}
