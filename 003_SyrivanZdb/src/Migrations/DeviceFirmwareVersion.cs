/*
 * Adds a non-nullable unsigned FirmwareVersion column to Devices and drops it on rollback. Its ID
 * places it after DeviceFinalState and before AddGroupIsHidden, so devices already have FinalState
 * and IsFavorite when it runs. BuildTargetModel describes the model once Up completes: devices
 * with FirmwareVersion and FinalState, groups without IsHidden, plus zones, the join table and
 * cascade deletes. EF compares this snapshot with the next one to compute later changes.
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
    [DbContext(typeof(ZdbContext))]
    [Migration("20180618103419_DeviceFirmwareVersion")]
    public class DeviceFirmwareVersion : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The u suffix makes the literal a uint to match AddColumn<uint>. Existing devices all
            // start at 0 because the column cannot be null.
            migrationBuilder.AddColumn<uint>(
                name: "FirmwareVersion",
                table: "Devices",
                nullable: false,
                defaultValue: 0u);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback drops the column and with it every recorded firmware value. Running Up
            // again resets them all to 0.
            migrationBuilder.DropColumn(
                name: "FirmwareVersion",
                table: "Devices");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records the EF Core version string that produced this snapshot.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.0.3-rtm-10026");

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDevice", b =>
                {
                    b.Property<uint>("DeviceId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<bool>("FinalState");

                    // This property is new relative to DeviceFinalState's snapshot, and it matches
                    // the column Up adds.
                    b.Property<uint>("FirmwareVersion");

                    b.Property<string>("Icon")
                        .IsRequired();

                    b.Property<bool>("IsFavorite");

                    b.Property<ushort>("ManufacturerId");

                    b.Property<ushort>("MeshAddress");

                    // Name is required, so EF treats a device without a name as invalid and the
                    // column is created non-nullable.
                    b.Property<string>("Name")
                        .IsRequired();

                    b.Property<ushort>("ProductId");

                    b.Property<ushort>("ProfileId");

                    b.Property<Guid>("ZoneId");

                    b.HasKey("DeviceId");

                    // Indexes the foreign key so that finding a zone's devices, and cascading a
                    // zone delete, need not scan the table.
                    b.HasIndex("ZoneId");

                    b.ToTable("Devices");
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroup", b =>
                {
                    b.Property<Guid>("GroupId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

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

                    b.HasKey("DeviceId", "GroupId");

                    // The key's leading column already indexes DeviceId, so only GroupId needs its
                    // own index.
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

                    // The three mesh values are required and limited to 16 bytes or characters
                    // each.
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
                    // A device belongs to exactly one zone through the non-nullable ZoneId, and
                    // deleting the zone deletes the device.
                    b.HasOne("Syrivan.Zdb.Models.ZdbZone", "Zone")
                        .WithMany("Devices")
                        .HasForeignKey("ZoneId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroup", b =>
                {
                    b.HasOne("Syrivan.Zdb.Models.ZdbZone", "Zone")
                        .WithMany("Groups")
                        .HasForeignKey("ZoneId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroupDevice", b =>
                {
                    // Device deletion cascades into the join table, so no membership can point at
                    // a missing device.
                    b.HasOne("Syrivan.Zdb.Models.ZdbDevice", "Device")
                        .WithMany("GroupDevices")
                        .HasForeignKey("DeviceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Group deletion likewise clears that group's membership rows.
                    b.HasOne("Syrivan.Zdb.Models.ZdbGroup", "Group")
                        .WithMany("GroupDevices")
                        .HasForeignKey("GroupId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
