/*
 * Entity Framework Core context over a SQLite file holding the zone model, with one DbSet per
 * entity and composite keys for the configuration and join entities. Callers construct it with a
 * file path, may call Preload to pull the whole graph into the change tracker, and each
 * SaveChanges or SaveChangesAsync call raises SaveCount.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syrivan.Zdb.Models;

namespace Syrivan.Zdb
{
    public class ZdbContext : DbContext
    {
        public DbSet<ZdbZone> Zones { get; set; }

        public DbSet<ZdbGroup> Groups { get; set; }

        public DbSet<ZdbGroupConfiguration> GroupConfigurations { get; set; }

        public DbSet<ZdbDevice> Devices { get; set; }

        public DbSet<ZdbDeviceConfiguration> DeviceConfigurations { get; set; }

        public DbSet<ZdbGroupDevice> GroupDevices { get; set; }

        public DbSet<ZdbScene> Scenes { get; set; }

        public DbSet<ZdbSceneDevice> SceneDevices { get; set; }

        public DbSet<ZdbSceneGroup> SceneGroups { get; set; }

        public DbSet<ZdbSchedule> Schedules { get; set; }

        public DbSet<ZdbScheduleDevice> ScheduleDevices { get; set; }

        public DbSet<ZdbScheduleGroup> ScheduleGroups { get; set; }

        /// <summary>
        /// Counts save calls on this instance; it is raised before the base save runs, so a save
        /// that throws is still counted.
        /// </summary>
        public int SaveCount { get; set; }

        private string FilePath { get; }

        /// <summary>
        /// Only stores the path; OnConfiguring builds the SQLite connection string from it when the
        /// context is first used.
        /// </summary>
        public ZdbContext(string filePath)
        {
            FilePath = filePath;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
            => optionsBuilder.UseSqlite($"Filename={FilePath}");

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Keys these entities by property pairs; for example, a second ZdbSceneDevice with the
            // same SceneId and DeviceId cannot be stored.
            modelBuilder.Entity<ZdbDeviceConfiguration>().HasKey(c => new { c.DeviceId, c.Name });
            modelBuilder.Entity<ZdbGroupConfiguration>().HasKey(c => new { c.GroupId, c.Name });
            modelBuilder.Entity<ZdbGroupDevice>().HasKey(c => new { c.DeviceId, c.GroupId });
            modelBuilder.Entity<ZdbSceneDevice>().HasKey(c => new { c.SceneId, c.DeviceId });
            modelBuilder.Entity<ZdbSceneGroup>().HasKey(c => new { c.SceneId, c.GroupId });
            modelBuilder.Entity<ZdbScheduleDevice>().HasKey(c => new { c.ScheduleId, c.DeviceId });
            modelBuilder.Entity<ZdbScheduleGroup>().HasKey(c => new { c.ScheduleId, c.GroupId });
        }

        /// <summary>
        /// Runs sixteen tracked queries and discards their lists; the effect is that every zone,
        /// group, device, scene and schedule plus the included collections sit in the change
        /// tracker, where fix-up links them so later navigation reads need no Include. Each query
        /// reloads its whole root table.
        /// </summary>
        public virtual void Preload()
        {
            Zones.Include(zone => zone.Devices).ToList();
            Zones.Include(zone => zone.Groups).ToList();
            Zones.Include(zone => zone.Scenes).ToList();
            Zones.Include(zone => zone.Schedules).ToList();
            Groups.Include(group => group.Configurations).ToList();
            Groups.Include(group => group.GroupDevices).ToList();
            Groups.Include(group => group.SceneGroups).ToList();
            Groups.Include(group => group.ScheduleGroups).ToList();
            Devices.Include(device => device.Configurations).ToList();
            Devices.Include(device => device.GroupDevices).ToList();
            Devices.Include(device => device.SceneDevices).ToList();
            Devices.Include(device => device.ScheduleDevices).ToList();
            Scenes.Include(scene => scene.SceneDevices).ToList();
            Scenes.Include(scene => scene.SceneGroups).ToList();
            Schedules.Include(schedule => schedule.ScheduleDevices).ToList();
            Schedules.Include(schedule => schedule.ScheduleGroups).ToList();
        }

        public override int SaveChanges()
        {
            // SaveChanges(bool) is not overridden, so calling that overload directly skips this
            // counter.
            SaveCount++;
            return base.SaveChanges();
        }

        public override System.Threading.Tasks.Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // The counter rises when the call starts, not when the task completes;
            // SaveChangesAsync(CancellationToken) routes through this overload, so it is counted
            // too.
            SaveCount++;
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }
    }
}
