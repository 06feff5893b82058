/*
 * Adds scene support to the database schema. Up creates a Scenes table owned by a zone, plus two
 * join tables, SceneDevices and SceneGroups, that pair a scene with a device or a group and store
 * a byte Level for each pair. It then indexes the foreign-key columns that are not the leading
 * column of a key. Down drops the three tables. BuildTargetModel describes the whole entity model
 * as it stands once this step is applied: first each entity's columns, keys and indexes, then all
 * relationships in a second pass. When Up runs, Zones, Devices and Groups must already exist,
 * because the new foreign keys point at them.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Syrivan.Zdb.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this step to ZdbContext. The Migration attribute gives its
    /// identifier, and Entity Framework Core applies migrations in identifier order.
    /// </summary>
    [DbContext(typeof(ZdbContext))]
    [Migration("20190611033338_AddScene")]
    public class AddScene : Migration
    {
        /// <summary>
        /// Scenes is created first because both join tables declare foreign keys to it; reversing
        /// the order would fail on those constraints.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ZoneId is not nullable, so every scene belongs to exactly one zone. Name and Icon
            // are required and Description is optional. SceneNumber is a byte (0 to 255) with no
            // uniqueness constraint, so two scenes in one zone may share a number.
            migrationBuilder.CreateTable(
                name: "Scenes",
                columns: table => new
                {
                    SceneId = table.Column<Guid>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    Description = table.Column<string>(nullable: true),
                    Icon = table.Column<string>(nullable: false),
                    SceneNumber = table.Column<byte>(nullable: false),
                    ZoneId = table.Column<Guid>(nullable: false)
                },
                constraints: table =>
                {
                    // The key is SceneId alone. The model marks it ValueGeneratedOnAdd, so Entity
                    // Framework supplies a Guid when a new scene leaves it unset.
                    table.PrimaryKey("PK_Scenes", x => x.SceneId);
                    // Deleting a zone deletes its scenes, and through the join tables' own
                    // cascades, their SceneDevices and SceneGroups rows as well.
                    table.ForeignKey(
                        name: "FK_Scenes_Zones_ZoneId",
                        column: x => x.ZoneId,
                        principalTable: "Zones",
                        principalColumn: "ZoneId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds one Level per scene and device pair, for example (scene A, device 7, Level
            // 200).
            migrationBuilder.CreateTable(
                name: "SceneDevices",
                columns: table => new
                {
                    SceneId = table.Column<Guid>(nullable: false),
                    DeviceId = table.Column<uint>(nullable: false),
                    Level = table.Column<byte>(nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets a device appear at most once per scene, so inserting
                    // the same pair twice fails with a key violation. SceneId leads the key, so
                    // lookups by scene can use it, while lookups by device need the index created
                    // below.
                    table.PrimaryKey("PK_SceneDevices", x => new { x.SceneId, x.DeviceId });
                    // DeviceId is a uint to match Devices.DeviceId. Deleting a device removes it
                    // from every scene it was in.
                    table.ForeignKey(
                        name: "FK_SceneDevices_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "DeviceId",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a scene removes all of its device rows.
                    table.ForeignKey(
                        name: "FK_SceneDevices_Scenes_SceneId",
                        column: x => x.SceneId,
                        principalTable: "Scenes",
                        principalColumn: "SceneId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same layout as SceneDevices, but pairs a scene with a group and its Level.
            migrationBuilder.CreateTable(
                name: "SceneGroups",
                columns: table => new
                {
                    SceneId = table.Column<Guid>(nullable: false),
                    GroupId = table.Column<Guid>(nullable: false),
                    Level = table.Column<byte>(nullable: false)
                },
                constraints: table =>
                {
                    // Each group appears at most once per scene; GroupId is the second column, so
                    // it gets its own index below.
                    table.PrimaryKey("PK_SceneGroups", x => new { x.SceneId, x.GroupId });
                    // Deleting a group removes it from every scene.
                    table.ForeignKey(
                        name: "FK_SceneGroups_Groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "Groups",
                        principalColumn: "GroupId",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a scene removes all of its group rows.
                    table.ForeignKey(
                        name: "FK_SceneGroups_Scenes_SceneId",
                        column: x => x.SceneId,
                        principalTable: "Scenes",
                        principalColumn: "SceneId",
                        onDelete: ReferentialAction.Cascade);
                });

            // DeviceId is the second column of the primary key, so that key cannot serve queries
            // or cascade deletes that filter by DeviceId alone.
            migrationBuilder.CreateIndex(
                name: "IX_SceneDevices_DeviceId",
                table: "SceneDevices",
                column: "DeviceId");

            // Serves the same purpose for GroupId in SceneGroups.
            migrationBuilder.CreateIndex(
                name: "IX_SceneGroups_GroupId",
                table: "SceneGroups",
                column: "GroupId");

            // The Scenes key covers only SceneId, so per-zone lookups and the zone cascade need
            // this index on ZoneId.
            migrationBuilder.CreateIndex(
                name: "IX_Scenes_ZoneId",
                table: "Scenes",
                column: "ZoneId");
        }

        /// <summary>
        /// Drops dependents before their principal. The two join tables do not reference each
        /// other, so their relative order is free, but Scenes must go last because their foreign
        /// keys point at it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "SceneDevices");

            migrationBuilder.DropTable(
                name: "SceneGroups");

            migrationBuilder.DropTable(
                name: "Scenes");
        }
        
        /// <summary>
        /// Must agree with the Up schema and with the entity classes. Entity Framework Core
        /// compares it against the current model to decide what the next migration changes.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records the tooling version annotation for this model description.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.2-rtm-30932");

            // DeviceId is a uint key generated on add. Name and Icon are required, and the other
            // scalar columns are non-nullable value types.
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

            // The key (DeviceId, Name) allows one Value per setting name per device. DeviceId
            // leads the key, so no extra index is declared for it.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDeviceConfiguration", b =>
                {
                    b.Property<uint>("DeviceId");

                    b.Property<string>("Name");

                    b.Property<uint>("Value");

                    b.HasKey("DeviceId", "Name");

                    b.ToTable("DeviceConfigurations");
                });

            // Groups mirror devices with a Guid key and a required zone.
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

            // Keyed like device configuration, but Value is a nullable uint here, so a group
            // setting may be stored without a value.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroupConfiguration", b =>
                {
                    b.Property<Guid>("GroupId");

                    b.Property<string>("Name");

                    b.Property<uint?>("Value");

                    b.HasKey("GroupId", "Name");

                    b.ToTable("GroupConfigurations");
                });

            // DeviceId leads this key, so only GroupId needs a separate index.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroupDevice", b =>
                {
                    b.Property<uint>("DeviceId");

                    b.Property<Guid>("GroupId");

                    b.HasKey("DeviceId", "GroupId");

                    b.HasIndex("GroupId");

                    b.ToTable("GroupDevices");
                });

            // Must match the Scenes table created in Up: a Guid key, required Name and Icon, a
            // byte SceneNumber and an indexed ZoneId.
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

            // The key order (SceneId, DeviceId) and the DeviceId index here match PK_SceneDevices
            // and IX_SceneDevices_DeviceId in Up.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbSceneDevice", b =>
                {
                    b.Property<Guid>("SceneId");

                    b.Property<uint>("DeviceId");

                    b.Property<byte>("Level");

                    b.HasKey("SceneId", "DeviceId");

                    b.HasIndex("DeviceId");

                    b.ToTable("SceneDevices");
                });

            // Matches PK_SceneGroups and IX_SceneGroups_GroupId in Up.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbSceneGroup", b =>
                {
                    b.Property<Guid>("SceneId");

                    b.Property<Guid>("GroupId");

                    b.Property<byte>("Level");

                    b.HasKey("SceneId", "GroupId");

                    b.HasIndex("GroupId");

                    b.ToTable("SceneGroups");
                });

            // Zones is the root that devices, groups and scenes hang from; it has no foreign keys
            // of its own. ManagerPasswordHash is optional.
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

                    // MeshLtk is a required byte array of at most 16 bytes. MeshName and
                    // MeshPassword below are required strings limited to 16 characters each.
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

            // Second pass: relationships. Each WithMany names the collection navigation on the
            // principal entity, and each cascade matches the onDelete setting of the corresponding
            // table's foreign key.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDevice", b =>
                {
                    b.HasOne("Syrivan.Zdb.Models.ZdbZone", "Zone")
                        .WithMany("Devices")
                        .HasForeignKey("ZoneId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a device deletes its configuration rows.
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

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroupConfiguration", b =>
                {
                    b.HasOne("Syrivan.Zdb.Models.ZdbGroup", "Group")
                        .WithMany("Configurations")
                        .HasForeignKey("GroupId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // A group-device row cascades from both sides, so deleting either the device or the
            // group removes the link.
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

            // Matches FK_Scenes_Zones_ZoneId in Up.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbScene", b =>
                {
                    b.HasOne("Syrivan.Zdb.Models.ZdbZone", "Zone")
                        .WithMany("Scenes")
                        .HasForeignKey("ZoneId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // A scene-device row has two cascading parents; deleting either the device or the
            // scene removes it.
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

            // A scene-group row has two cascading parents, the group and the scene, matching both
            // SceneGroups foreign keys in Up.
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
#pragma warning restore 612, 618
        }
    }
}
