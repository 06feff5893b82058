/*
 * An Entity Framework Core migration that adds a non-nullable boolean IsConfigurationGroup column
 * to the Groups table and removes it on rollback. Up and Down are exact inverses, so the schema
 * can move either way between this migration and the one before it. BuildTargetModel describes the
 * whole model as it stands once Up has run: devices, per-device configuration values, groups, the
 * device-group link table and zones, with their keys, indexes and cascade-delete relationships.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

namespace Syrivan.Zdb.Migrations
{
    /// <summary>
    /// The context type binds this migration to ZdbContext, and the migration id sets its place in
    /// the order migrations are applied.
    /// </summary>
    [DbContext(typeof(ZdbContext))]
    [Migration("20181019044619_AddIsConfigurationGroup")]
    public class AddIsConfigurationGroup : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Giving a non-nullable column a default of false lets the column be added to a Groups
            // table that already has rows, since each existing row receives false.
            migrationBuilder.AddColumn<bool>(
                name: "IsConfigurationGroup",
                table: "Groups",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored IsConfigurationGroup value, so rolling
            // back and reapplying resets all groups to false.
            migrationBuilder.DropColumn(
                name: "IsConfigurationGroup",
                table: "Groups");
        }

        /// <summary>
        /// The snapshot has to match the entity classes as they were after this migration, so it
        /// stays unchanged when the models change later.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.2-rtm-30932");

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDevice", b =>
                {
                    // The key is generated when a row is added, so new devices are inserted
                    // without choosing a DeviceId.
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

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDeviceConfiguration", b =>
                {
                    b.Property<uint>("DeviceId");

                    b.Property<string>("Name");

                    b.Property<uint>("Value");

                    // The composite key allows one value per setting name per device, so inserting
                    // the same DeviceId and Name twice is rejected.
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

                    // This entry mirrors the column added in Up, which keeps the snapshot and the
                    // schema in step.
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

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroupDevice", b =>
                {
                    b.Property<uint>("DeviceId");

                    b.Property<Guid>("GroupId");

                    // Each device-group pair can appear once. The key leads with DeviceId, so the
                    // separate GroupId index below serves lookups of all devices in a group.
                    b.HasKey("DeviceId", "GroupId");

                    b.HasIndex("GroupId");

                    b.ToTable("GroupDevices");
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

                    // MeshLtk, MeshName and MeshPassword are required and capped at 16, which
                    // limits the column size on providers that enforce lengths.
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

            // Relationships are declared in a second pass after every entity has been defined, so
            // each HasOne can refer to a type already in the model.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDevice", b =>
                {
                    // Deleting a zone deletes its devices, and through the cascades below also
                    // their configuration rows and group links.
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

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroup", b =>
                {
                    b.HasOne("Syrivan.Zdb.Models.ZdbZone", "Zone")
                        .WithMany("Groups")
                        .HasForeignKey("ZoneId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Both foreign keys cascade, so deleting either the device or the group removes the
            // link row between them.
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
#pragma warning restore 612, 618
        }
    }
}
