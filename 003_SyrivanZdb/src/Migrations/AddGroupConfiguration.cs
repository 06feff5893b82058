/*
 * Adds a GroupConfigurations table to the ZdbContext database schema, holding named settings per
 * group whose value may be null, and removes it again on rollback. Up creates the table with a
 * composite key and a cascading link to Groups. Down drops only that table. BuildTargetModel
 * describes the whole entity model as it stands after this step, so later schema changes are
 * compared against it.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syrivan.Zdb.Migrations {
    /// <summary>
    /// The migration identifier string sets this step's place in the migration order, so it has to
    /// stay unique.
    /// </summary>
    [DbContext(typeof(ZdbContext))]
    [Migration("20181025005329_AddGroupConfiguration")]
    public class AddGroupConfiguration : Migration {
        protected override void Up(MigrationBuilder migrationBuilder) {
            // Only the new table is created here, and no existing table is altered.
            migrationBuilder.CreateTable(
                name: "GroupConfigurations",
                columns: table => new {
                    GroupId = table.Column<Guid>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    Value = table.Column<uint>(nullable: true)
                },
                constraints: table => {
                    // The key is (GroupId, Name), so each group has at most one row per setting
                    // name, and inserting the same pair twice fails.
                    table.PrimaryKey("PK_GroupConfigurations", x => new { x.GroupId, x.Name }
                );
                    // Maps GroupId to Groups.GroupId with no principal schema, no action on update
                    // and cascade on delete, so deleting a group removes its settings.
                    table.ForeignKey("FK_GroupConfigurations_Groups_GroupId", x => x.GroupId, "Groups", "GroupId", null, ReferentialAction.NoAction, ReferentialAction.Cascade);
                });
        }

        /// <summary>
        /// Dropping the table also discards every stored group setting, and a later Up recreates it
        /// empty.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) { migrationBuilder.DropTable("GroupConfigurations"
    );}

        /// <summary>
        /// Lists all entities, not just the new one, because the snapshot must match the complete
        /// model after this migration.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder) {
            modelBuilder.HasAnnotation("ProductVersion", "2.1.2-rtm-30932");

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDevice", b => {
                    // The database generates the key on insert, so new devices are added without a
                    // DeviceId.
                    b.Property<uint>("DeviceId").ValueGeneratedOnAdd();
                    b.Property<string>("Description");
                    b.Property<bool>("FinalState");
                    b.Property<uint>("FirmwareVersion");
                    b.Property<string>("Icon").IsRequired();
                    b.Property<bool>("IsFavorite");
                    b.Property<ushort>("ManufacturerId");
                    b.Property<ushort>("MeshAddress");
                    b.Property<string>("Name").IsRequired();
                    b.Property<ushort>("ProductId");
                    b.Property<ushort>("ProfileId");
                    b.Property<Guid>("ZoneId");
                    b.HasKey("DeviceId");
                    b.HasIndex("ZoneId");
                    b.ToTable("Devices");
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDeviceConfiguration", b => {
                    b.Property<uint>("DeviceId");
                    b.Property<string>("Name");
                    // Device settings always carry a value, in contrast with the nullable group
                    // setting value.
                    b.Property<uint>("Value");
                    b.HasKey("DeviceId", "Name");
                    b.ToTable("DeviceConfigurations");
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroup", b => {
                    b.Property<Guid>("GroupId").ValueGeneratedOnAdd();
                    b.Property<string>("Description");
                    b.Property<bool>("FinalState");
                    b.Property<string>("Icon").IsRequired();
                    b.Property<bool>("IsConfigurationGroup");
                    b.Property<bool>("IsFavorite");
                    b.Property<bool>("IsHidden");
                    b.Property<ushort>("MeshAddress");
                    b.Property<string>("Name").IsRequired();
                    b.Property<Guid>("ZoneId");
                    b.HasKey("GroupId");
                    b.HasIndex("ZoneId");
                    b.ToTable("Groups");
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroupConfiguration", b => {
                    b.Property<Guid>("GroupId");
                    b.Property<string>("Name");
                    // Nullable uint here matches the nullable Value column created in Up.
                    b.Property<uint?>("Value");
                    b.HasKey("GroupId", "Name");
                    b.ToTable("GroupConfigurations");
                });

            // Join entity linking devices and groups many-to-many, with the (DeviceId, GroupId)
            // pair as its key so a device joins a given group only once.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroupDevice", b => {
                    b.Property<uint>("DeviceId");
                    b.Property<Guid>("GroupId");
                    b.HasKey("DeviceId", "GroupId");
                    b.HasIndex("GroupId");
                    b.ToTable("GroupDevices");
                });

            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbZone", b => {
                    b.Property<Guid>("ZoneId").ValueGeneratedOnAdd();
                    b.Property<string>("Description");
                    b.Property<string>("Icon").IsRequired();
                    b.Property<string>("Location").IsRequired();
                    b.Property<string>("ManagerPasswordHash");
                    // MeshLtk is capped at 16 bytes, while the two strings below are capped at 16
                    // characters each.
                    b.Property<byte[]>("MeshLtk").IsRequired().HasMaxLength(16);
                    b.Property<string>("MeshName").IsRequired().HasMaxLength(16);
                    b.Property<string>("MeshPassword").IsRequired().HasMaxLength(16);
                    b.Property<string>("Name").IsRequired();
                    b.HasKey("ZoneId");
                    b.ToTable("Zones");
                });

#pragma warning disable 612, 618
            // Relationships are declared after all entities exist, and removing a zone cascades to
            // its devices.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDevice", b => {
                    b.HasOne("Syrivan.Zdb.Models.ZdbZone", "Zone")
                        .WithMany("Devices")
                        .HasForeignKey("ZoneId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Removing a device removes its configuration rows.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbDeviceConfiguration", b => {
                    b.HasOne("Syrivan.Zdb.Models.ZdbDevice", "Device")
                        .WithMany("Configurations")
                        .HasForeignKey("DeviceId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Removing a zone removes its groups, and through the cascade on GroupConfigurations,
            // those groups' settings as well.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroup", b => {
                    b.HasOne("Syrivan.Zdb.Models.ZdbZone", "Zone")
                        .WithMany("Groups")
                        .HasForeignKey("ZoneId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Mirrors the foreign key created in Up, with the same cascade on delete.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroupConfiguration", b => {
                    b.HasOne("Syrivan.Zdb.Models.ZdbGroup", "Group")
                        .WithMany("Configurations")
                        .HasForeignKey("GroupId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Both sides of a membership row cascade, so deleting either the device or the group
            // deletes that row.
            modelBuilder.Entity("Syrivan.Zdb.Models.ZdbGroupDevice", b => {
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
