/*
 * Adds a non-nullable IsHidden flag to the Groups table and removes it again on rollback. Entity
 * Framework Core runs Up when migrating forward and Down when reverting, and orders migrations by
 * the ID in the Migration attribute; this ID sorts after the other three here, so it runs last.
 * BuildTargetModel records the whole model as it stands once Up has run, including devices, groups
 * with IsHidden, the group-device join table, zones and their cascading links. EF compares this
 * snapshot with the next migration's model to work out what changed.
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
    /// The attribute binds the migration to ZdbContext. EF stores the ID once the migration is
    /// applied, so changing the ID later would make an already-migrated database treat this step as
    /// pending.
    /// </summary>
    [DbContext(typeof(ZdbContext))]
    [Migration("20180704050750_AddGroupIsHidden")]
    public class AddGroupIsHidden : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with a false default, so every existing group row gets IsHidden = false
            // instead of having no value for the new required column.
            migrationBuilder.AddColumn<bool>(
                name: "IsHidden",
                table: "Groups",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards the stored flags, and running Up again brings every group back
            // with false.
            migrationBuilder.DropColumn(
                name: "IsHidden",
                table: "Groups");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records the EF Core version string that built this snapshot.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.0.3-rtm-10026");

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

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroup", b =>
                {
                    b.Property<Guid>("GroupId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<bool>("FinalState");

                    b.Property<string>("Icon")
                        .IsRequired();

                    b.Property<bool>("IsFavorite");

                    // IsHidden is the one property this snapshot has that DeviceFirmwareVersion's
                    // lacks, and that difference is what Up creates.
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

                    // The composite key allows each device-group pair only once. The separate
                    // GroupId index serves lookups from the group side, which the key's leading
                    // DeviceId column does not cover.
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

                    // Required and capped at 16, which means bytes for this array and characters
                    // for the two mesh strings below.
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

            // These second blocks for the same entity names add relationships, which EF merges
            // into the entities configured above.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDevice", b =>
                {
                    // Deleting a zone deletes its devices, and through the join's cascade below,
                    // their group memberships too.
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
                    b.HasOne("Syrivan.Zdb.Models.ZdbDevice", "Device")
                        .WithMany("GroupDevices")
                        .HasForeignKey("DeviceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A join row depends on both ends, so deleting either its device or its group
                    // removes it.
                    b.HasOne("Syrivan.Zdb.Models.ZdbGroup", "Group")
                        .WithMany("GroupDevices")
                        .HasForeignKey("GroupId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
