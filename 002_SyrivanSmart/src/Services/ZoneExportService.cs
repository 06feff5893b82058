/*
 * Moves a zone between installations as a standalone database file. CreateZoneImageAsync writes
 * one zone into a fresh temporary database, UploadZoneImageAsync posts that file to the cloud
 * export endpoint and returns the server's ExportResult, DownloadZoneImageAsync fetches a file by
 * token into another temporary path, and MergeZoneImageAsync copies the single zone it holds into
 * the local database. An image is accepted only if it holds exactly one zone whose ZoneId is not
 * already stored locally. Temporary files are handed back as paths, and none of these methods
 * deletes them.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Syrivan.Cloud.Api.Models;

namespace Syrivan.Smart.Services
{
    public static class ZoneExportService
    {
        /// <summary>
        /// The base address is passed through CloudServer.Resolve on each access.
        /// </summary>
        static string ApiUri => CloudServer.Resolve("https://api.zonecloud.example/v1/exports");

        public static async Task<string> CreateZoneImageAsync(ZdbZone zone)
        {
            string imagePath = Path.GetTempFileName();
            ZdbContext dbContext = new ZdbContext(imagePath);
            // Creates the schema in the empty temporary file before the zone is added.
            await dbContext.Database.MigrateAsync();
            // AddAsync adds the zone together with the related entities reachable from it, so they
            // are written into the image too.
            await dbContext.AddAsync(zone);
            await dbContext.SaveChangesAsync();
            dbContext.Dispose();
            return imagePath;
        }

        public static async Task<string> MergeZoneImageAsync(string zoneImagePath)
        {
            using (ZdbContext dbContext = new ZdbContext(zoneImagePath))
            {
                await dbContext.Database.MigrateAsync();
                dbContext.Preload();
                // Both zero and several zones are rejected, so First below always picks the only
                // zone.
                if (dbContext.Zones.Count() == 0)
                {
                    throw new Exception("Zone database image does not contain any zones");
                }
                if (dbContext.Zones.Count() > 1)
                {
                    throw new Exception("Zone database image contains more than one zone");
                }
                ZdbContext localDbContext = App.GetDbContext();
                ZdbZone zone = dbContext.Zones.First();
                // A matching ZoneId in the local database stops the merge before anything is
                // written there.
                if (localDbContext.Zones.Count(x => x.ZoneId == zone.ZoneId) != 0)
                {
                    throw new Exception("The imported zone already exists in the local database");
                }
                await localDbContext.AddAsync(zone);
                await localDbContext.SaveChangesAsync();
                return zone.Name;
            }
        }

        public static async Task<ExportResult> UploadZoneImageAsync(string zoneImagePath)
        {
            using (FileStream zoneImage = new FileStream(zoneImagePath, FileMode.Open, FileAccess.Read))
            using (MultipartContent requestContent = new MultipartContent())
            using (HttpClient httpClient = new HttpClient())
            {
                // The file is sent as the only part of a multipart body; any status other than 200
                // throws, including other success codes.
                requestContent.Add(new StreamContent(zoneImage));
                using (var responseMessage = await httpClient.PostAsync(ApiUri, requestContent))
                {
                    if (responseMessage.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw new Exception("POST on 'exports' failed.");
                    }
                    return await responseMessage.Content.ReadAsAsync<ExportResult>();
                }
            }
        }

        public static async Task<string> DownloadZoneImageAsync(string token)
        {
            string imagePath = Path.GetTempFileName();
            FileStream zoneImage = new FileStream(imagePath, FileMode.OpenOrCreate, FileAccess.Write);
            HttpClient httpClient = new HttpClient();
            var responseMessage = await httpClient.GetAsync(ApiUri + "/" + token);
            // A non-200 reply throws before any bytes are copied, so the temporary file stays
            // empty.
            if (responseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                throw new Exception("GET on 'exports/" + token + "' failed.");
            }
            await responseMessage.Content.CopyToAsync(zoneImage);
            await zoneImage.FlushAsync();
            zoneImage.Dispose();
            return imagePath;
        }
    }
}
