/*
 * Checks EF Core migrations of the zdb file format. One test migrates a new file fully and expects
 * no pending migrations or model changes. The other stops a file at an earlier migration, inserts
 * a zone, then finishes migrating and expects the row kept.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Syrivan.Zdb;
using Xunit;

namespace Syrivan.Tests.Zdb
{
    public class MigrationTests
    {
        /// <summary>
        /// A fresh GUID name gives each test its own database file.
        /// </summary>
        private static string NewPath() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zdb");

        [Fact]
        public void NewFileMigratesToTheModelAndPreloads()
        {
            using (var db = new ZdbContext(NewPath()))
            {
                db.Database.Migrate();
                Assert.Empty(db.Database.GetPendingMigrations());
                Assert.False(db.Database.HasPendingModelChanges());
                db.Preload();
                Assert.Empty(db.Schedules.Where(s => s.ScheduleTime > 0));
            }
        }

        [Fact]
        public void FileAtAddSceneKeepsItsRowsWhenMigrated()
        {
            var path = NewPath();
            var zoneId = Guid.NewGuid();
            using (var db = new ZdbContext(path))
            {
                // Applies migrations only up to and including AddScene, so later ones remain
                // pending.
                db.GetService<IMigrator>().Migrate("20190611033338_AddScene");
                // The interpolated values become SQL parameters, not inlined text.
                db.Database.ExecuteSql($"INSERT INTO Zones (ZoneId, Name, Icon, Location, MeshName, MeshPassword, MeshLtk) VALUES ({zoneId}, {"Home"}, {"zone"}, {"Here"}, {"mesh"}, {"pass"}, {new byte[16]})");
            }
            // A second context on the same path reopens the file as a fresh load would.
            using (var db = new ZdbContext(path))
            {
                db.Database.Migrate();
                db.Preload();
                var zone = Assert.Single(db.Zones);
                Assert.Equal("Home", zone.Name);
                Assert.Empty(zone.Schedules);
            }
        }
    }
}
