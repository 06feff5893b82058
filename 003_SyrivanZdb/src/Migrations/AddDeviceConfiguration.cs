/*
 * Adds a DeviceConfigurations table that holds named unsigned integer values per device, and
 * removes it again on rollback. Up creates the table with a key on device and name and a cascading
 * link to Devices. Down drops it. BuildTargetModel describes the whole model as it stands once Up
 * has run: devices, their configurations, groups, group membership and zones. Entity Framework
 * compares that description with the current model when it builds the next migration, so it has to
 * match what Up leaves in the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;

namespace Syrivan.Zdb.Migrations
{
    /// <summary>
    /// Ties the migration to ZdbContext. The identifier in the Migration attribute sets where it
    /// runs among that context's migrations, and it is the value written to the migrations history
    /// table once applied.
    /// </summary>
    [DbContext(typeof(ZdbContext))]
    [Migration("20180718102606_AddDeviceConfiguration")]
    public class AddDeviceConfiguration : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All three columns are non-null, so a configuration row cannot exist without a
            // device, a name and a value.
            migrationBuilder.CreateTable(
                name: "DeviceConfigurations",
                columns: table => new
                {
                    DeviceId = table.Column<uint>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    Value = table.Column<uint>(nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets one device hold many settings but only one row per
                    // name. Inserting the same DeviceId and Name twice fails with a key violation,
                    // so changing a value means updating the existing row.
                    table.PrimaryKey("PK_DeviceConfigurations", x => new { x.DeviceId, x.Name });
                    // Cascade means deleting a device also deletes all its configuration rows. A
                    // DeviceId must already exist in Devices before a configuration row with it
                    // can be inserted.
                    table.ForeignKey(
                        name: "FK_DeviceConfigurations_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "DeviceId",
                        onDelete: ReferentialAction.Cascade);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the table together with every stored configuration value. No
            // other table in this model has a foreign key to it, so nothing else needs changing.
            migrationBuilder.DropTable(
                name: "DeviceConfigurations");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Entities below are named by string rather than by CLR type, so this description does
            // not depend on the model classes keeping their current shape.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.0.3-rtm-10026");

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDevice", b =>
                {
                    b.Property<uint>("DeviceId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<bool>("FinalState");

                    b.Property<uint>("FirmwareVersion");

                    // Icon and Name are the required device strings; Description may be null.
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

            // No separate index on DeviceId is declared because DeviceId is the leading column of
            // the composite key, which already serves lookups by device. GroupDevices, by
            // contrast, indexes GroupId, its second key column.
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

                    // The three mesh columns are required and have a maximum length of 16: bytes
                    // for MeshLtk and characters for the two strings.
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
                    // Relationships are set up after all entities are declared, so each HasOne can
                    // name any entity. Every one cascades, so deleting a zone removes its devices
                    // and groups, and through them their configuration rows and group membership
                    // links.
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

                    // GroupDevices joins devices and groups; a row is deleted when either its
                    // device or its group is deleted.
                    b.HasOne("Syrivan.Zdb.Models.ZdbGroup", "Group")
                        .WithMany("GroupDevices")
                        .HasForeignKey("GroupId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
