/*
 * Extends the Schedules table with three non-nullable columns and records the full model that
 * results. Up adds a DateTime, a TimeSpan and a ushort column, and Down drops the same three by
 * name, so both methods must list the same columns with names that match the ZdbSchedule
 * properties in BuildTargetModel. BuildTargetModel runs in two passes. It first declares each
 * entity's scalar properties, key, indexes and table, then reopens the entities to wire their
 * relationships, and every foreign key it declares cascades on delete.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syrivan.Zdb.Migrations
{
    /// <summary>
    /// Adds the alarm date, alarm time and duration that ZdbSchedule holds to Schedules.
    /// </summary>
    [DbContext(typeof(ZdbContext))]
    [Migration("20190716022843_AddScheduleAlarm")]
    public class AddScheduleAlarm : Migration
    {
        /// <summary>
        /// Each AddColumn alters the existing table in place rather than recreating it. The three
        /// columns do not depend on one another, so their order here only sets the order in which
        /// the operations are applied.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Schedules stored before this step get the default date, midnight and a zero duration.
            migrationBuilder.AddColumn<DateTime>(
                name: "ScheduleAlarmDate",
                table: "Schedules",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            // The zero TimeSpan (0 days, 0 h, 0 min, 0 s, 0 ms) matches the midnight carried by
            // the date default above. How the column stores a TimeSpan is up to the database
            // provider in use.
            migrationBuilder.AddColumn<TimeSpan>(
                name: "ScheduleAlarmTime",
                table: "Schedules",
                nullable: false,
                defaultValue: new TimeSpan(0, 0, 0, 0, 0));

            // defaultValue is typed as object, so the literal 0 is cast to ushort. Without the
            // cast it would be boxed as an int and would not match the column's generic type.
            migrationBuilder.AddColumn<ushort>(
                name: "ScheduleTime",
                table: "Schedules",
                nullable: false,
                defaultValue: (ushort)0);
        }

        /// <summary>
        /// Undoes Up by dropping the three columns. Any values stored in them are lost, and
        /// applying Up again brings back only the defaults.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The names must match Up exactly, since DropColumn finds the column only by table and
            // column name.
            migrationBuilder.DropColumn(
                name: "ScheduleAlarmDate",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "ScheduleAlarmTime",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "ScheduleTime",
                table: "Schedules");
        }

        /// <summary>
        /// Snapshot of the whole model as of this migration; it does not run against the database.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.2-rtm-30932");

            // Entity types are named by their full type names as strings, so the snapshot
            // describes the model without referring to the model classes' members. Icon and Name
            // are required, while Description carries no IsRequired and stays nullable.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDevice", b =>
                {
                    b.Property<uint>("DeviceId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<bool>("FinalState");

                    b.Property<uint>("FirmwareVersion");

                    b.Property<string>("Icon")
                        .IsRequired();

                    b.Property<bool>("IsFavorite");

                    b.Property<ushort>("ManufacturerId");

                    b.Property<ushort>("MeshAddress");

                    b.Property<string>("Name")
                        .IsRequired();

                    b.Property<ushort>("ProductId");

                    b.Property<ushort>("ProfileId");

                    b.Property<Guid>("ZoneId");

                    b.HasKey("DeviceId");

                    b.HasIndex("ZoneId");

                    b.ToTable("Devices");
                });

            // The key (DeviceId, Name) allows one Value per setting name per device. No separate
            // DeviceId index is declared because the key already leads with that column.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDeviceConfiguration", b =>
                {
                    b.Property<uint>("DeviceId");

                    b.Property<string>("Name");

                    b.Property<uint>("Value");

                    b.HasKey("DeviceId", "Name");

                    b.ToTable("DeviceConfigurations");
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroup", b =>
                {
                    b.Property<Guid>("GroupId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<bool>("FinalState");

                    b.Property<string>("Icon")
                        .IsRequired();

                    b.Property<bool>("IsConfigurationGroup");

                    b.Property<bool>("IsFavorite");

                    b.Property<bool>("IsHidden");

                    b.Property<ushort>("MeshAddress");

                    b.Property<string>("Name")
                        .IsRequired();

                    b.Property<Guid>("ZoneId");

                    b.HasKey("GroupId");

                    b.HasIndex("ZoneId");

                    b.ToTable("Groups");
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroupConfiguration", b =>
                {
                    b.Property<Guid>("GroupId");

                    b.Property<string>("Name");

                    // Value is uint? here, unlike the plain uint Value of device configurations,
                    // so a group setting can be stored with no value at all.
                    b.Property<uint?>("Value");

                    b.HasKey("GroupId", "Name");

                    b.ToTable("GroupConfigurations");
                });

            // Join between devices and groups. The composite key rejects a duplicate device-group
            // pair and leads with DeviceId, so GroupId gets its own index for lookups by group.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroupDevice", b =>
                {
                    b.Property<uint>("DeviceId");

                    b.Property<Guid>("GroupId");

                    b.HasKey("DeviceId", "GroupId");

                    b.HasIndex("GroupId");

                    b.ToTable("GroupDevices");
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbScene", b =>
                {
                    b.Property<Guid>("SceneId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<string>("Icon")
                        .IsRequired();

                    b.Property<string>("Name")
                        .IsRequired();

                    b.Property<byte>("SceneNumber");

                    b.Property<Guid>("ZoneId");

                    b.HasKey("SceneId");

                    b.HasIndex("ZoneId");

                    b.ToTable("Scenes");
                });

            // The scene and schedule link tables follow the same pattern with the key order
            // reversed. The scene or schedule id leads the key, so DeviceId or GroupId gets the
            // extra index. Level is a byte, so it ranges from 0 to 255.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbSceneDevice", b =>
                {
                    b.Property<Guid>("SceneId");

                    b.Property<uint>("DeviceId");

                    b.Property<byte>("Level");

                    b.HasKey("SceneId", "DeviceId");

                    b.HasIndex("DeviceId");

                    b.ToTable("SceneDevices");
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbSceneGroup", b =>
                {
                    b.Property<Guid>("SceneId");

                    b.Property<Guid>("GroupId");

                    b.Property<byte>("Level");

                    b.HasKey("SceneId", "GroupId");

                    b.HasIndex("GroupId");

                    b.ToTable("SceneGroups");
                });

            // ScheduleAlarmDate, ScheduleAlarmTime and ScheduleTime have the same names and types
            // as the columns Up adds. Being value types without a nullable marker, they map to the
            // non-nullable columns Up creates.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbSchedule", b =>
                {
                    b.Property<Guid>("ScheduleId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<string>("Icon")
                        .IsRequired();

                    b.Property<string>("Name")
                        .IsRequired();

                    b.Property<DateTime>("ScheduleAlarmDate");

                    b.Property<TimeSpan>("ScheduleAlarmTime");

                    b.Property<byte>("ScheduleNumber");

                    b.Property<ushort>("ScheduleTime");

                    b.Property<Guid>("ZoneId");

                    b.HasKey("ScheduleId");

                    b.HasIndex("ZoneId");

                    b.ToTable("Schedules");
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbScheduleDevice", b =>
                {
                    b.Property<Guid>("ScheduleId");

                    b.Property<uint>("DeviceId");

                    b.Property<byte>("Level");

                    b.HasKey("ScheduleId", "DeviceId");

                    b.HasIndex("DeviceId");

                    b.ToTable("ScheduleDevices");
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbScheduleGroup", b =>
                {
                    b.Property<Guid>("ScheduleId");

                    b.Property<Guid>("GroupId");

                    b.Property<byte>("Level");

                    b.HasKey("ScheduleId", "GroupId");

                    b.HasIndex("GroupId");

                    b.ToTable("ScheduleGroups");
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbZone", b =>
                {
                    b.Property<Guid>("ZoneId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<string>("Icon")
                        .IsRequired();

                    b.Property<string>("Location")
                        .IsRequired();

                    b.Property<string>("ManagerPasswordHash");

                    // Each mesh field is capped at 16, which means bytes for MeshLtk and
                    // characters for MeshName and MeshPassword. Apart from Description,
                    // ManagerPasswordHash is the only string on a zone that may be null.
                    b.Property<byte[]>("MeshLtk")
                        .IsRequired()
                        .HasMaxLength(16);

                    b.Property<string>("MeshName")
                        .IsRequired()
                        .HasMaxLength(16);

                    b.Property<string>("MeshPassword")
                        .IsRequired()
                        .HasMaxLength(16);

                    b.Property<string>("Name")
                        .IsRequired();

                    b.HasKey("ZoneId");

                    b.ToTable("Zones");
                });

            // Second pass: relationships are configured only after every entity type above is
            // declared. Each one names the principal type, the navigation on each side and the
            // foreign key column.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDevice", b =>
                {
                    // Cascade means deleting a zone deletes its devices. Through the rules below,
                    // those deletions also remove each device's configurations and its group,
                    // scene and schedule links.
                    b.HasOne("Syrivan.Zdb.Models.ZdbZone", "Zone")
                        .WithMany("Devices")
                        .HasForeignKey("ZoneId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDeviceConfiguration", b =>
                {
                    b.HasOne("Syrivan.Zdb.Models.ZdbDevice", "Device")
                        .WithMany("Configurations")
                        .HasForeignKey("DeviceId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a zone also deletes its groups, and each deleted group takes its
            // configurations and its device, scene and schedule links with it.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroup", b =>
                {
                    b.HasOne("Syrivan.Zdb.Models.ZdbZone", "Zone")
                        .WithMany("Groups")
                        .HasForeignKey("ZoneId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroupConfiguration", b =>
                {
                    b.HasOne("Syrivan.Zdb.Models.ZdbGroup", "Group")
                        .WithMany("Configurations")
                        .HasForeignKey("GroupId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroupDevice", b =>
                {
                    b.HasOne("Syrivan.Zdb.Models.ZdbDevice", "Device")
                        .WithMany("GroupDevices")
                        .HasForeignKey("DeviceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Syrivan.Zdb.Models.ZdbGroup", "Group")
                        .WithMany("GroupDevices")
                        .HasForeignKey("GroupId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Scenes hang off a zone the same way, and deleting a scene removes its SceneDevices
            // and SceneGroups rows through the two entities that follow.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbScene", b =>
                {
                    b.HasOne("Syrivan.Zdb.Models.ZdbZone", "Zone")
                        .WithMany("Scenes")
                        .HasForeignKey("ZoneId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbSceneDevice", b =>
                {
                    b.HasOne("Syrivan.Zdb.Models.ZdbDevice", "Device")
                        .WithMany("SceneDevices")
                        .HasForeignKey("DeviceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Syrivan.Zdb.Models.ZdbScene", "Scene")
                        .WithMany("SceneDevices")
                        .HasForeignKey("SceneId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbSceneGroup", b =>
                {
                    b.HasOne("Syrivan.Zdb.Models.ZdbGroup", "Group")
                        .WithMany("SceneGroups")
                        .HasForeignKey("GroupId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Syrivan.Zdb.Models.ZdbScene", "Scene")
                        .WithMany("SceneGroups")
                        .HasForeignKey("SceneId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a zone removes its schedules together with the alarm columns Up added to
            // those rows. Deleting a schedule removes its device and group links through the two
            // entities that follow.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbSchedule", b =>
                {
                    b.HasOne("Syrivan.Zdb.Models.ZdbZone", "Zone")
                        .WithMany("Schedules")
                        .HasForeignKey("ZoneId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbScheduleDevice", b =>
                {
                    b.HasOne("Syrivan.Zdb.Models.ZdbDevice", "Device")
                        .WithMany("ScheduleDevices")
                        .HasForeignKey("DeviceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Syrivan.Zdb.Models.ZdbSchedule", "Schedule")
                        .WithMany("ScheduleDevices")
                        .HasForeignKey("ScheduleId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbScheduleGroup", b =>
                {
                    b.HasOne("Syrivan.Zdb.Models.ZdbGroup", "Group")
                        .WithMany("ScheduleGroups")
                        .HasForeignKey("GroupId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Each link row has two cascading parents, so it is removed when either its
                    // schedule or its group is deleted.
                    b.HasOne("Syrivan.Zdb.Models.ZdbSchedule", "Schedule")
                        .WithMany("ScheduleGroups")
                        .HasForeignKey("ScheduleId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
