/*
 * Reads and writes report bytes as blobs in one Azure container, named by the report's
 * StorageLocation. A missing blob or any exception sends the call to the matching local method.
 * After a successful upload, or when there is nothing to upload, the bytes are dropped from the
 * report and only its location is kept.
 */
using ALDANIX.Business.Entity;
using Azure.Storage.Blobs;

namespace ExtensionsCore
{
    /// <summary>
    /// Azure Blob Storage half, mirroring the AWS half: ReportingServiceSettings gives
    /// "ConnectionString" and "ContainerName"; any failure falls back to local storage.
    /// </summary>
    partial class StorageManager
    {
        /// <summary>
        /// Called for each read and each upload. It creates the container when it does not exist
        /// and turns backslashes into slashes, so "reports\a.pdf" becomes the blob "reports/a.pdf".
        /// </summary>
        async Task<BlobClient> GetAzureBlob(ReportInfo info, CancellationToken cancellationToken)
        {
            var config = Settings.ReportingServiceSettings;
            var container = new BlobContainerClient(config["ConnectionString"], config["ContainerName"]);
            await container.CreateIfNotExistsAsync(cancellationToken: cancellationToken);
            return container.GetBlobClient(info.StorageLocation.Replace('\\', '/'));
        }

        async Task<byte[]> PullFromAzure(ReportInfo info, CancellationToken cancellationToken)
        {
            try
            {
                var blob = await GetAzureBlob(info, cancellationToken);
                // A missing blob is not treated as an error; the report is read from local storage
                // instead.
                if (!await blob.ExistsAsync(cancellationToken))
                {
                    return await PullFromLocal(info, cancellationToken);
                }
                var content = await blob.DownloadContentAsync(cancellationToken);
                return content.Value.Content.ToArray();
            }
            catch (Exception ex)
            {
                // This catch also takes a cancelled token, so a cancelled read goes on to the
                // local read as well.
                Log.PostMessage($@"Error encountered retrieving a report from Azure Storage!
Error: {ex.Message}
Stack: ReportRepository.AzureGetReport", "");
                return await PullFromLocal(info, cancellationToken);
            }
        }

        async Task StoreReportAzure(ReportInfo info, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(info.StorageLocation))
            {
                SetupAzureStorageLocation(info);
            }

            // With no bytes, nothing is uploaded, but the location set above is kept and the bytes
            // are still cleared below.
            if (info.AttachmentFileBytes != null && info.AttachmentFileBytes.Length > 0)
            {
                try
                {
                    var blob = await GetAzureBlob(info, cancellationToken);
                    await blob.UploadAsync(new BinaryData(info.AttachmentFileBytes), true, cancellationToken);
                }
                catch (Exception ex)
                {
                    Log.PostMessage($@"Error encountered uploading a report to Azure Storage!
Error: {ex.Message}
Stack: ReportRepository.AzureUploadReportAsync", "");
                    // The Azure location is dropped before the local store. The return skips the
                    // clearing below, so the bytes stay available to it.
                    info.StorageLocation = null;
                    await StoreReportLocal(info, cancellationToken);
                    return;
                }
            }

            info.AttachmentFileBytes = null;
        }
    }
}
