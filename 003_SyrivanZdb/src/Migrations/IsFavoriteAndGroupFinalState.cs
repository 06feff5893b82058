/*
 * Adds three non-nullable boolean columns, FinalState and IsFavorite on Groups and IsFavorite on
 * Devices, and drops them on rollback. Its ID is the earliest of the four migrations here, so it
 * runs before the device FinalState, FirmwareVersion and group IsHidden steps. BuildTargetModel
 * gives the model just after Up: groups with both new flags, devices with IsFavorite but no
 * FinalState or FirmwareVersion, and unchanged zones, join table and cascade rules. EF reads this
 * snapshot to find what each later migration must add.
 */
using System;
using Syrivan.Zdb.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.Internal;

namespace Syrivan.Zdb.Migrations
{
    /// <summary>
    /// Binds the migration to ZdbContext. The ID decides the run order and is recorded in the
    /// database once applied.
    /// </summary>
    [DbContext(typeof(ZdbContext))]
    [Migration("20180618021149_IsFavoriteAndGroupFinalState")]
    public class IsFavoriteAndGroupFinalState : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each new column defaults to false, so existing rows get a value the moment the
            // column appears.
            migrationBuilder.AddColumn<bool>(
                name: "FinalState",
                table: "Groups",
                nullable: false,
                defaultValue: false);

            // IsFavorite is added to both tables by separate calls, because each AddColumn targets
            // a single table.
            migrationBuilder.AddColumn<bool>(
                name: "IsFavorite",
                table: "Groups",
                nullable: false,
                defaultValue: false);

            // Devices gain IsFavorite here, but not FinalState, which a later migration adds.
            migrationBuilder.AddColumn<bool>(
                name: "IsFavorite",
                table: "Devices",
                nullable: false,
                defaultValue: false);
        }

        /// <summary>
        /// Down drops exactly the three columns Up added, so a rollback returns both tables to
        /// their shape before Up and loses the stored flags.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "FinalState",
                table: "Groups");

            migrationBuilder.DropColumn(
                name: "IsFavorite",
                table: "Groups");

            migrationBuilder.DropColumn(
                name: "IsFavorite",
                table: "Devices");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.0.3-rtm-10026");

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDevice", b =>
                {
                    // The device key is an unsigned integer assigned on insert.
                    b.Property<uint>("DeviceId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<string>("Icon")
                        .IsRequired();

                    // IsFavorite is the only device property this snapshot adds compared with the
                    // model before Up.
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

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroup", b =>
                {
                    b.Property<Guid>("GroupId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    // Both group flags appear in this snapshot, matching the two Groups columns Up
                    // creates.
                    b.Property<bool>("FinalState");

                    b.Property<string>("Icon")
                        .IsRequired();

                    b.Property<bool>("IsFavorite");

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

                    // The pair of ids forms the key, so a device can be linked to a given group
                    // only once.
                    b.HasKey("DeviceId", "GroupId");

                    b.HasIndex("GroupId");

                    b.ToTable("GroupDevices");
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbZone", b =>
                {
                    // Zone keys are Guids whose values are produced when a zone is added.
                    b.Property<Guid>("ZoneId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<string>("Icon")
                        .IsRequired();

                    b.Property<string>("Location")
                        .IsRequired();

                    // Required, with a maximum of 16 bytes.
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

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDevice", b =>
                {
                    // Removing a zone cascades to its devices.
                    b.HasOne("Syrivan.Zdb.Models.ZdbZone", "Zone")
                        .WithMany("Devices")
                        .HasForeignKey("ZoneId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroup", b =>
                {
                    // Removing a zone also cascades to its groups.
                    b.HasOne("Syrivan.Zdb.Models.ZdbZone", "Zone")
                        .WithMany("Groups")
                        .HasForeignKey("ZoneId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroupDevice", b =>
                {
                    // Removing a device or a group clears its join rows.
                    b.HasOne("Syrivan.Zdb.Models.ZdbDevice", "Device")
                        .WithMany("GroupDevices")
                        .HasForeignKey("DeviceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Syrivan.Zdb.Models.ZdbGroup", "Group")
                        .WithMany("GroupDevices")
                        .HasForeignKey("GroupId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
