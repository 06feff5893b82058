/*
 * Adds an optional ManagerPasswordHash text column to Zones and removes it on rollback. Up and
 * Down are matching single-column changes. BuildTargetModel restates the complete model after Up,
 * and it differs from the preceding model description only by the new Zones property. The next
 * migration is compared against this model, so it must agree with the column added here.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;

namespace Syrivan.Zdb.Migrations
{
    /// <summary>
    /// Its identifier sorts after AddDeviceConfiguration, so it runs once that table exists, and it
    /// is recorded in the history table when applied.
    /// </summary>
    [DbContext(typeof(ZdbContext))]
    [Migration("20180917013546_AddManagerPasswordHash")]
    public class AddManagerPasswordHash : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing zone rows take null without needing a default
            // value. Code that reads it must handle zones that have no hash set.
            migrationBuilder.AddColumn<string>(
                name: "ManagerPasswordHash",
                table: "Zones",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored hash; running Up again brings the column
            // back empty.
            migrationBuilder.DropColumn(
                name: "ManagerPasswordHash",
                table: "Zones");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The annotation records the Entity Framework Core tooling version in the model and
            // does not change the schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.2-rtm-30932");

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

                    b.Property<System.Guid>("ZoneId");

                    b.HasKey("DeviceId");

                    b.HasIndex("ZoneId");

                    b.ToTable("Devices");
                });

            // Same composite key as before: one value per device and name.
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
                    b.Property<System.Guid>("GroupId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<bool>("FinalState");

                    b.Property<string>("Icon")
                        .IsRequired();

                    b.Property<bool>("IsFavorite");

                    b.Property<bool>("IsHidden");

                    b.Property<ushort>("MeshAddress");

                    b.Property<string>("Name")
                        .IsRequired();

                    b.Property<System.Guid>("ZoneId");

                    b.HasKey("GroupId");

                    b.HasIndex("ZoneId");

                    b.ToTable("Groups");
                });

            // Join entity between devices and groups. GroupId gets its own index because the
            // primary key only covers lookups by its leading column, DeviceId.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroupDevice", b =>
                {
                    b.Property<uint>("DeviceId");

                    b.Property<System.Guid>("GroupId");

                    b.HasKey("DeviceId", "GroupId");

                    b.HasIndex("GroupId");

                    b.ToTable("GroupDevices");
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbZone", b =>
                {
                    b.Property<System.Guid>("ZoneId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<string>("Icon")
                        .IsRequired();

                    b.Property<string>("Location")
                        .IsRequired();

                    // There is no IsRequired here, matching the nullable column added in Up.
                    // Changing one without the other would make this model disagree with the
                    // database.
                    b.Property<string>("ManagerPasswordHash");

                    // Mesh fields stay required, with a maximum length of 16.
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
                    // Every relationship cascades: deleting a zone deletes its devices and groups,
                    // which in turn delete their configuration rows and group-device links.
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

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroupDevice", b =>
                {
                    b.HasOne("Syrivan.Zdb.Models.ZdbDevice", "Device")
                        .WithMany("GroupDevices")
                        .HasForeignKey("DeviceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A GroupDevices row depends on both its device and its group, so removing
                    // either one removes the link.
                    b.HasOne("Syrivan.Zdb.Models.ZdbGroup", "Group")
                        .WithMany("GroupDevices")
                        .HasForeignKey("GroupId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
