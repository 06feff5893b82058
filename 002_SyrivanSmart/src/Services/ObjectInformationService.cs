/*
 * Builds readable summaries of zones, devices, groups, scenes and schedules and shows each one in
 * an OK alert, and reads a device's identity properties over the mesh so they can be stored in the
 * local database. QueryDeviceInformationAsync runs four property queries one after another, each a
 * request-response exchange with retries, and UpdateDeviceInformationAsync copies its result onto
 * a ZdbDevice and saves it. Every display method trims the built text so the trailing line break
 * left by AppendLine does not show in the alert.
 */
using System;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Models;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;

namespace Syrivan.Smart.Services
{
    public static class ObjectInformationService
    {
        const int QueryRetryCount = 10;

        /// <summary>
        /// Evaluated through App.GetDbContext on every access instead of being cached in a field.
        /// </summary>
        static ZdbContext DbContext => App.GetDbContext();

        public static async Task DisplayZoneInformationAsync(ZdbZone zone)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine($"Name = {zone.Name}");
            builder.AppendLine($"UUID = {zone.ZoneId}");
            builder.AppendLine($"Network Name = {zone.MeshName}");
            builder.AppendLine($"Device Count = {zone.Devices.Count()}");
            builder.AppendLine($"Group Count = {zone.Groups.Count()}");
            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleZoneInformation"), builder.ToString().Trim());
        }

        public static async Task<DeviceInformationQueryResult> QueryDeviceInformationAsync(MeshSession meshSession, uint deviceId)
        {
            // Local helper that sends one property query addressed to the broadcast mesh address
            // for deviceId and returns the value from the matching reply.
            async Task<uint> QueryProperty(BsPropertyType propertyType)
            {
                BsPropertyQueryRequestCommand requestCommand = new BsPropertyQueryRequestCommand(
                    MeshAddress.Broadcast,
                    deviceId,
                    propertyType
                    );
                // The response filter accepts only replies from this device for this property, so
                // replies to other queries raised on the same event are ignored; the two lambdas
                // attach and detach the handler, and QueryRetryCount (10) bounds the retries.
                RequestResponseProcess<BsPropertyQueryResponseCommand> propertyQueryProcess =
                    new RequestResponseProcess<BsPropertyQueryResponseCommand>(
                        meshSession,
                        requestCommand,
                        (session, handler) => session.BsPropertyQueryResponseReceived += handler,
                        (session, handler) => session.BsPropertyQueryResponseReceived -= handler,
                        rsp => rsp.DeviceId == deviceId && rsp.PropertyType == propertyType,
                        QueryRetryCount,
                        500);
                // ResponseCommand is read only after NextAsync has completed the exchange.
                await propertyQueryProcess.NextAsync();
                return propertyQueryProcess.ResponseCommand.PropertyValue;
            }
            // The four queries run in sequence, each awaited before the next is sent; the first
            // three values are narrowed to ushort, so the top 16 bits are dropped, e.g. 0x00010002
            // becomes 0x0002.
            return new DeviceInformationQueryResult
            {
                ManufacturerId = (ushort)await QueryProperty(BsPropertyType.ManufacturerId),
                ProductId = (ushort)await QueryProperty(BsPropertyType.ProductId),
                ProfileId = (ushort)await QueryProperty(BsPropertyType.ProfileId),
                FirmwareVersion = await QueryProperty(BsPropertyType.FirmwareVersion)
            };
        }

        public static async Task UpdateDeviceInformationAsync(MeshSession meshSession, ZdbDevice device)
        {
            // If the query throws, the exception leaves this method before any field is assigned,
            // so the device record is left unchanged and nothing is saved.
            DeviceInformationQueryResult deviceInformation = await QueryDeviceInformationAsync(meshSession, device.DeviceId);
            device.ManufacturerId = deviceInformation.ManufacturerId;
            device.ProductId = deviceInformation.ProductId;
            device.ProfileId = deviceInformation.ProfileId;
            device.FirmwareVersion = deviceInformation.FirmwareVersion;
            // Update marks the entity and all its properties as modified, so SaveChangesAsync
            // writes every column for this device.
            DbContext.Devices.Update(device);
            await DbContext.SaveChangesAsync();
        }

        public static async Task DisplayDeviceInformationAsync(ZdbDevice device)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine($"Name = {device.Name}");
            builder.AppendLine($"Description = {device.Description}");
            builder.AppendLine($"Manufacturer = {DeviceInformationHelper.GetManufacturerName(device.ManufacturerId)}");
            builder.AppendLine($"Product = {DeviceInformationHelper.GetProductName(device.ProductId)}");
            builder.AppendLine($"Profile = {ProfileInformationHelper.GetName(device.ProfileId)}");
            // X08 prints the id as eight upper-case hex digits with leading zeros, e.g. 255
            // becomes 000000FF; X04 on the next line pads the mesh address to four, e.g. 0x1A
            // becomes 001A.
            builder.AppendLine($"Device Id = {device.DeviceId.ToString("X08")}");
            builder.AppendLine($"Mesh Address = {device.MeshAddress.ToString("X04")}");
            builder.AppendLine($"Firmware Version = {MeshHelper.GetVersionString(device.FirmwareVersion)}");
            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleDeviceInformation"), builder.ToString().Trim());
        }

        public static async Task DisplayGroupInformationAsync(ZdbGroup group)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine($"Name = {group.Name}");
            builder.AppendLine($"Description = {group.Description}");
            // Only the type value is localized; the field labels in all these summaries stay as
            // fixed English text.
            builder.AppendLine($"Type = {(group.IsConfigurationGroup ? Translator.GetString("ClassNameConfiguration") : Translator.GetString("ClassNameControl"))}");
            builder.AppendLine($"Mesh Address = {group.MeshAddress.ToString("X04")}");
            builder.AppendLine($"Device Count = {group.GroupDevices.Count()}");
            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleGroupInformation"), builder.ToString().Trim());
        }

        public static async Task DisplaySceneInformationAsync(ZdbScene scene)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine($"Name = {scene.Name}");
            builder.AppendLine($"Description = {scene.Description}");
            builder.AppendLine($"Scene Number = {scene.SceneNumber}");
            builder.AppendLine($"Device Count = {scene.SceneDevices.Count()}");
            builder.AppendLine($"Group Count = {scene.SceneGroups.Count()}");
            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleSceneInformation"), builder.ToString().Trim());
        }

        public static async Task DisplayScheduleInformationAsync(ZdbSchedule schedule)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine($"Name = {schedule.Name}");
            builder.AppendLine($"Description = {schedule.Description}");
            builder.AppendLine($"Schedule Number = {schedule.ScheduleNumber}");
            builder.AppendLine($"Device Count = {schedule.ScheduleDevices.Count()}");
            builder.AppendLine($"Group Count = {schedule.ScheduleGroups.Count()}");
            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleSceneInformation"), builder.ToString().Trim());
        }
    }
}
