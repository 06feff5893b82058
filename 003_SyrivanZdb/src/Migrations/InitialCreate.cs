/*
 * Builds the starting schema: zones, the devices and groups that belong to a zone, and a link
 * table that places devices in groups. Up creates the tables parent first and then adds an index
 * for each foreign key column that does not lead a primary key. Down drops the tables child first.
 * BuildTargetModel describes the same four entities and their cascading relationships, without the
 * favorite, final-state, configuration, scene and schedule members of the AddScheduleAlarm model.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syrivan.Zdb.Migrations
{
    /// <summary>
    /// First migration: creates Zones, Devices, Groups and their GroupDevices links as they stood
    /// before IsFavoriteAndGroupFinalState.
    /// </summary>
    [DbContext(typeof(ZdbContext))]
    [Migration("20180618015954_InitialCreate")]
    public class InitialCreate : Migration
    {
        /// <summary>
        /// Table order matters. Zones must exist before Devices and Groups can declare foreign keys
        /// to it, and GroupDevices needs both of those tables in place.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The mesh columns are capped at 16 characters, or 16 bytes for MeshLtk. Every column
            // except Description is created non-nullable.
            migrationBuilder.CreateTable(
                name: "Zones",
                columns: table => new
                {
                    ZoneId = table.Column<Guid>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    Description = table.Column<string>(nullable: true),
                    Icon = table.Column<string>(nullable: false),
                    Location = table.Column<string>(nullable: false),
                    MeshName = table.Column<string>(maxLength: 16, nullable: false),
                    MeshPassword = table.Column<string>(maxLength: 16, nullable: false),
                    MeshLtk = table.Column<byte[]>(maxLength: 16, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Zones", x => x.ZoneId);
                });

            // Device ids come from the devices themselves, so the key is a plain uint column.
            migrationBuilder.CreateTable(
                name: "Devices",
                columns: table => new
                {
                    DeviceId = table.Column<uint>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    Description = table.Column<string>(nullable: true),
                    Icon = table.Column<string>(nullable: false),
                    MeshAddress = table.Column<ushort>(nullable: false),
                    ManufacturerId = table.Column<ushort>(nullable: false),
                    ProductId = table.Column<ushort>(nullable: false),
                    ProfileId = table.Column<ushort>(nullable: false),
                    ZoneId = table.Column<Guid>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Devices", x => x.DeviceId);
                    // Cascade: deleting a zone deletes its devices, and through
                    // FK_GroupDevices_Devices_DeviceId it also deletes their group memberships.
                    table.ForeignKey(
                        name: "FK_Devices_Zones_ZoneId",
                        column: x => x.ZoneId,
                        principalTable: "Zones",
                        principalColumn: "ZoneId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Groups",
                columns: table => new
                {
                    GroupId = table.Column<Guid>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    Description = table.Column<string>(nullable: true),
                    Icon = table.Column<string>(nullable: false),
                    MeshAddress = table.Column<ushort>(nullable: false),
                    ZoneId = table.Column<Guid>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Groups", x => x.GroupId);
                    // Groups cascade from their zone the same way, so a zone delete reaches each
                    // GroupDevices row from both its device side and its group side.
                    table.ForeignKey(
                        name: "FK_Groups_Zones_ZoneId",
                        column: x => x.ZoneId,
                        principalTable: "Zones",
                        principalColumn: "ZoneId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "GroupDevices",
                columns: table => new
                {
                    DeviceId = table.Column<uint>(nullable: false),
                    GroupId = table.Column<Guid>(nullable: false)
                },
                constraints: table =>
                {
                    // The composite key stops the same device from being placed in the same group
                    // twice.
                    table.PrimaryKey("PK_GroupDevices", x => new { x.DeviceId, x.GroupId });
                    table.ForeignKey(
                        name: "FK_GroupDevices_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "DeviceId",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_GroupDevices_Groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "Groups",
                        principalColumn: "GroupId",
                        onDelete: ReferentialAction.Cascade);
                });

            // IX_Devices_ZoneId and IX_Groups_ZoneId back the zone foreign keys.
            // GroupDevices.DeviceId needs no index of its own because it leads the composite key,
            // but GroupId, the second key column, does.
            migrationBuilder.CreateIndex(
                name: "IX_Devices_ZoneId",
                table: "Devices",
                column: "ZoneId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupDevices_GroupId",
                table: "GroupDevices",
                column: "GroupId");

            migrationBuilder.CreateIndex(
                name: "IX_Groups_ZoneId",
                table: "Groups",
                column: "ZoneId");
        }

        /// <summary>
        /// Drop order is the reverse of creation. GroupDevices goes first because it references
        /// both Devices and Groups, and Zones goes last because both of those reference it. Every
        /// stored row is lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "GroupDevices");

            migrationBuilder.DropTable(
                name: "Devices");

            migrationBuilder.DropTable(
                name: "Groups");

            migrationBuilder.DropTable(
                name: "Zones");
        }

        /// <summary>
        /// Records the model as it stands after this migration's Up, expressed through string
        /// entity names, as in AddScheduleAlarm.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.0.3-rtm-10026");

            // The property lists match the columns created in Up. A string marked IsRequired maps
            // to a non-nullable column, and one without it, such as Description, maps to a
            // nullable one.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDevice", b =>
                {
                    b.Property<uint>("DeviceId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<string>("Icon")
                        .IsRequired();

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

                    b.Property<string>("Icon")
                        .IsRequired();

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

                    b.HasIndex("GroupId");

                    b.ToTable("GroupDevices");
                });

            // ZoneId is marked ValueGeneratedOnAdd, and for a Guid key the value is assigned
            // before insert rather than by the database.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbZone", b =>
                {
                    b.Property<Guid>("ZoneId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<string>("Icon")
                        .IsRequired();

                    b.Property<string>("Location")
                        .IsRequired();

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

            // Relationships are configured in a second pass once all four entity types exist, each
            // naming the principal type, both navigations and the foreign key column.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDevice", b =>
                {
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

            // Both sides of the device-group link cascade, matching the two foreign keys created
            // in Up.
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
        }
    }
}
