/*
 * Stores and fetches report files for one client, choosing the backend by the case-insensitive
 * ServiceToUse setting. Local storage writes files encrypted through AESHMAC512 under
 * ReportStorageLocation, in a directory tree built from hex digits. The AWS path uploads the bytes
 * to S3 under a key that mirrors that tree, with the client code as prefix. It falls back to local
 * storage when the client can't be built or a call fails. The S3 client lives in the shared
 * Common.AWS and the bucket name in a static property; CreateAWSConnection sets both when they are
 * first needed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Settings;
using Newtonsoft.Json;
using Amazon;
using Amazon.S3;
using Amazon.S3.Transfer;
using Amazon.S3.Model;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using ExtensionsCore.Encryption;
using System.Collections.Generic;
using Microsoft.Extensions.Options;
using ExtensionsCore.Settings;

namespace ExtensionsCore
{
    partial class StorageManager
    {
        /// <summary>
        /// Configuration, keys, logger and client code all come from this object; each property
        /// below reads it again on every access.
        /// </summary>
        StorageSetup Setup { get; set; }
        ReportingSettings Settings => Setup.ReportingConfigSettings;
        FileSettings CreationSettings => Setup.CreationSettings;
        /// <summary>
        /// Must hold "cryptKey" and "authKey"; the local read and write paths index both directly.
        /// </summary>
        Dictionary<string, string> ENCKEYS => Setup.ENCKEYS;
        SlackService Log => Setup.Log;
        string ClientCode => Setup.ClientCode;

        public string TempFolder
        {
            get => CreationSettings.TemplateFolder;
        }

        public StorageManager(StorageSetup setup)
        {
            Setup = setup;
        }

        /// <summary>
        /// Pulls the bytes from the selected backend and writes them to destinationFile inside
        /// TempFolder, overwriting any file already there. An unknown ServiceToUse leaves the array
        /// empty, so a zero-byte file is written. The method returns true once the write finishes
        /// and lets exceptions propagate.
        /// </summary>
        public async Task<bool> GetReport(ReportInfo info, string destinationFile, CancellationToken cancellationToken = default)
        {
            string filePath = System.IO.Path.Combine(TempFolder, destinationFile);

            byte[] bytesToWrite = new byte[0];

            switch (Settings.ServiceToUse.ToLower())
            {
                case "local":
                    bytesToWrite = await PullFromLocal(info, cancellationToken);
                    break;
                case "azure":
                    bytesToWrite = await PullFromAzure(info, cancellationToken);
                    break;
                case "aws":
                    bytesToWrite = await PullFromAWS(info, cancellationToken);
                    break;
            }

            await System.IO.File.WriteAllBytesAsync(filePath, bytesToWrite, cancellationToken);

            return true;
        }

        /// <summary>
        /// An unknown ServiceToUse matches no case, and the call ends without storing anything.
        /// </summary>
        public async Task StoreReport(ReportInfo info, CancellationToken cancellationToken)
        {
            switch (Settings.ServiceToUse.ToLower())
            {
                case "local":
                    await StoreReportLocal(info, cancellationToken);
                    break;
                case "azure":
                    await StoreReportAzure(info, cancellationToken);
                    break;
                case "aws":
                    await StoreReportAWS(info, cancellationToken);
                    break;
            }
        }

        /// <summary>
        /// Joins StorageLocation to ReportStorageLocation and tries the sibling with the .encrypted
        /// extension first, then the plain file, then TempFolder's ReportNotFound.pdf. Example:
        /// "4\d\2\report.pdf" is tried first as "4\d\2\report.encrypted". The method is not async,
        /// so cancellation is checked once, at the start.
        /// </summary>
        Task<byte[]> PullFromLocal(ReportInfo info, CancellationToken cancellationToken)   
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A report with no location yet yields an empty array, not the placeholder.
            if (string.IsNullOrEmpty(info.StorageLocation))
            {
                return Task.FromResult(new byte[0]);
            }

            var storedPath = System.IO.Path.Combine(Settings.ReportStorageLocation, info.StorageLocation);

            var encryptedPath = System.IO.Path.ChangeExtension(storedPath, ".encrypted");

            //check for an encrypted file first
            if (System.IO.File.Exists(encryptedPath))
            {
                return ExtensionsCore.Encryption.AESHMAC512.LoadDecryptedFile(encryptedPath, ENCKEYS["cryptKey"], ENCKEYS["authKey"], cancellationToken);
            }
            //otherwise check for an unencrypted file and load it
            else if (System.IO.File.Exists(storedPath))
            {
                return System.IO.File.ReadAllBytesAsync(storedPath, cancellationToken);
            }
            else
            {
                storedPath = Path.Combine(TempFolder, "ReportNotFound.pdf");
                return System.IO.File.ReadAllBytesAsync(storedPath, cancellationToken);
            }
        }

        /// <summary>
        /// One S3 client is shared process-wide; it and the static BucketName outlive this
        /// instance.
        /// </summary>
        IAmazonS3 AWS { get => Common.AWS; }
        static string BucketName { get; set; }

        /// <summary>
        /// Creates the shared client if it is missing, then reads the object at BuildAwsKey's key
        /// into memory. If the client can't be created, if S3 reports "NotFound", or if any other
        /// failure occurs, the method falls back to PullFromLocal, so callers still get either
        /// local bytes or the placeholder. Only failures other than NotFound are posted to the log.
        /// </summary>
        async Task<byte[]> PullFromAWS(ReportInfo info, CancellationToken cancellationToken)
        {
            byte[] bytes = new byte[0];
            try
            {
                if (AWS == null && !CreateAWSConnection())
                {
                    return await PullFromLocal(info, cancellationToken);
                }

                string key = BuildAwsKey(info);
                using (TransferUtility fileTransferUtility = new TransferUtility(AWS))
                {
                    try
                    {
                        using (Stream st = await fileTransferUtility.OpenStreamAsync(BucketName, key, cancellationToken))
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                await st.CopyToAsync(ms, 81920, cancellationToken);
                                bytes = ms.ToArray();
                            }
                        }
                    }
                    catch (AmazonS3Exception ex) when (ex.ErrorCode == "NotFound")
                    {
                        // The when filter routes only missing objects here, without logging; other
                        // S3 errors reach the outer handlers.
                        return await PullFromLocal(info, cancellationToken);
                    }
                }

                return bytes;
            }
            catch (AmazonS3Exception amazonS3Ex)
            {
                Log.PostMessage($@"Error encountered retrieving a report from AWS Storage!
Error: {amazonS3Ex.Message}
Stack: ReportRepository.AWSGetReport", "");
                return await PullFromLocal(info, cancellationToken);
            }
            catch (Exception ex)
            {
                Log.PostMessage($@"Error encountered retrieving a report from AWS Storage!
Error: {ex.Message}
Stack: ReportRepository.AWSGetReport", "");
                return await PullFromLocal(info, cancellationToken);
            }
        }

        /// <summary>
        /// Builds the shared S3 client from ReportingServiceSettings and records the bucket name;
        /// if anything throws, it logs and returns false. RegionEndpoint is matched
        /// case-insensitively against six names, and any other name keeps USEast1. An empty Secret
        /// builds the client from the region alone, which leaves credentials to the SDK's default
        /// lookup. Otherwise KeyId and Secret are used, each decoded first when it holds more than
        /// three '!' characters.
        /// </summary>
        bool CreateAWSConnection()
        {
            try
            {
                var config = Settings.ReportingServiceSettings;
                RegionEndpoint useRegion = RegionEndpoint.USEast1;
                switch (config["RegionEndpoint"].ToLower())
                {
                    case "useast1":
                        useRegion = RegionEndpoint.USEast1;
                        break;

                    case "useast2":
                        useRegion = RegionEndpoint.USEast2;
                        break;

                    case "uswest1":
                        useRegion = RegionEndpoint.USWest1;
                        break;

                    case "uswest2":
                        useRegion = RegionEndpoint.USWest2;
                        break;

                    case "usgovcloudeast1":
                        useRegion = RegionEndpoint.USGovCloudEast1;
                        break;

                    case "usgovcloudwest1":
                        useRegion = RegionEndpoint.USGovCloudWest1;
                        break;

                    default:
                        break;
                }

                string secret = config["Secret"];
                string keyId = config["KeyId"];
                // Set before the secret check, so both client branches leave BucketName ready for
                // later transfers.
                BucketName = config["BucketName"];
                if (string.IsNullOrEmpty(secret))
                {
                    Common.AWS = new AmazonS3Client(useRegion);
                    return true;
                }

                //ensure the password and keyid are valid encryption
                if (secret.Count(c => c == '!') > 3)
                {
                    secret = ExtensionsCore.Encryption.TK5Cryptography.DecodeString(secret);
                }
                if (keyId.Count(c => c == '!') > 3)
                {
                    keyId = ExtensionsCore.Encryption.TK5Cryptography.DecodeString(keyId);
                }

                Common.AWS = new AmazonS3Client(keyId, secret, useRegion);
                return true;
            }
            catch (Exception ex)
            {
                Log.PostMessage($@"Error while trying to connect with AWS Storage:
Error: {ex.Message}
Stack: ReportRepository.CreateAWSConnection
Exception: {ex.ToString()}", "");
                return false;
            }
        }

        /// <summary>
        /// Probes the object with a metadata request, which fetches no body. It uses the shared
        /// client as it is, so a connection must already exist. A 404 gives false; any other S3
        /// error is rethrown.
        /// </summary>
        public async Task<bool> CheckS3FileExists(string key, string bucketName)
        {
            try
            {
                await AWS.GetObjectMetadataAsync(new GetObjectMetadataRequest()
                {
                    BucketName = bucketName,
                    Key = key
                });
                return true;
            }
            catch (AmazonS3Exception ex)
            {
                if (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    return false;
                }
                // status wasn't not found, so throw the exception
                throw;
            }
        }
        /// <summary>
        /// Example: ClientCode "C1" and location "4\d\2\report.pdf" give "C1/4/d/2/report.pdf".
        /// </summary>
        private string BuildAwsKey(ReportInfo info)
        {
            string key = $"{ClientCode}/{info.StorageLocation.Replace('\\', '/')}";
            return key;
        }

        /// <summary>
        /// Assigns a location when none exists, then writes the bytes encrypted under the
        /// .encrypted form of that name; null or empty bytes write nothing. The bytes are cleared
        /// in every case.
        /// </summary>
        async Task StoreReportLocal(ReportInfo info, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(info.StorageLocation))
            {
                SetupLocalStorageLocation(info);
            }

            if (info.AttachmentFileBytes != null && info.AttachmentFileBytes.Length > 0)
            {
                var storagePath = System.IO.Path.Combine(Settings.ReportStorageLocation, info.StorageLocation);

                var encryptedPath = System.IO.Path.ChangeExtension(storagePath, ".encrypted");

                await AESHMAC512.SaveEncryptedFile(encryptedPath, info.AttachmentFileBytes, ENCKEYS["cryptKey"], ENCKEYS["authKey"], cancellationToken);
            }

            info.AttachmentFileBytes = null;
        }

        /// <summary>
        /// Uploads under the same tree layout used locally, so StorageLocation reads the same
        /// whichever backend stored the report. If the client can't be created or the upload
        /// returns false, the report goes to StoreReportLocal instead, which clears the bytes.
        /// Local deletion happens only when deleteFromLocal is true.
        /// </summary>
        async Task StoreReportAWS(ReportInfo info, CancellationToken cancellationToken, bool deleteFromLocal = false)
        {
            if (string.IsNullOrEmpty(info.StorageLocation))
            {
                SetupLocalStorageLocation(info);
            }

            if (info.AttachmentFileBytes != null && info.AttachmentFileBytes.Length > 0)
            {
                //make sure connection exists
                if (AWS == null && !CreateAWSConnection())
                {
                    await StoreReportLocal(info, cancellationToken);
                    return;
                }

                bool isUploaded = await AWSUploadReportAsync(info);
                if (!isUploaded)
                {
                    await StoreReportLocal(info, cancellationToken);
                    return;
                }

                if (deleteFromLocal)
                {
                    DeleteLocalReport(info);
                }
            }

            info.AttachmentFileBytes = null;
        }

        /// <summary>
        /// Sets the location to the attachment key, an upper-case GUID and the original extension.
        /// Example: key 42 and name "a.pdf" give "42/&lt;GUID&gt;.pdf".
        /// </summary>
        public void SetupAzureStorageLocation(ReportInfo info)
        {
            string ext = System.IO.Path.GetExtension(info.Name);
            string name = $"{info.AttachedToKey}/{Guid.NewGuid().ToString().ToUpper()}{ext}";
            info.StorageLocation = name;
        }

        /// <summary>
        /// Replaces every character the platform forbids in file names with '_'. Example:
        /// "Q1/Q2.pdf" becomes "Q1_Q2.pdf".
        /// </summary>
        string MakeFileFriendly(String fileName)
        {
            foreach (char item in System.IO.Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(item, '_');
            }
            return fileName;
        }

        /// <summary>
        /// Picks a new relative location: a directory tree from GetPathHex of a new GUID, created
        /// if needed, plus the sanitised name. Collisions are checked against the .encrypted name
        /// that StoreReportLocal writes. Example: in tree "4\d\2", "report.pdf" is stored as
        /// "4\d\2\report.pdf" when "report.encrypted" is free. Otherwise "(1) report.encrypted",
        /// "(2) …" are tried, and the first free one is stored.
        /// </summary>
        void SetupLocalStorageLocation(ReportInfo info)
        {
            var location = Settings.ReportStorageLocation;
            string path = GetPathHex(Guid.NewGuid().ToString());
            var setPath = System.IO.Path.Combine(location, path);
            if (!System.IO.Directory.Exists(setPath))
            {
                System.IO.Directory.CreateDirectory(setPath);
            }

            string fileName = info.Name ?? "";
            fileName = MakeFileFriendly(fileName);
            string encryptedName = Path.ChangeExtension(fileName, ".encrypted");

            var endPath = System.IO.Path.Combine(setPath, encryptedName);
            int i = 0;
            while (System.IO.File.Exists(endPath))
            {
                i++;
                fileName = $@"({i}) {encryptedName}";
                endPath = System.IO.Path.Combine(location, path, fileName);
            }

            info.StorageLocation = System.IO.Path.Combine(path, fileName);
        }

        /// <summary>
        /// Deletes the file at StorageLocation. A location containing a colon or a double backslash
        /// is used as it is; any other location is joined to ReportStorageLocation. Every failure
        /// is swallowed.
        /// </summary>
        void DeleteLocalReport(ReportInfo info)
        {
            try
            {
                string path = string.Empty;
                if (!info.StorageLocation.Contains(":") && !info.StorageLocation.Contains(@"\\"))
                {
                    path = System.IO.Path.Combine(Settings.ReportStorageLocation, info.StorageLocation);
                }
                else
                {
                    path = info.StorageLocation;
                }

                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            catch { }
        }

        /// <summary>
        /// Converts the first run of decimal digits in key to hexadecimal, one character per
        /// directory level. Example: a GUID starting "1234abcd-" gives 1234, hex "4d2", built as
        /// "\4\d\2" and returned as "4\d\2". The key must contain a digit, because an empty match
        /// fails to convert; GUID digit runs are at most twelve long, which fits Int64.
        /// </summary>
        string GetPathHex(string key, char separator = '\\')
        {
            Int64 number = Convert.ToInt64(Regex.Match(key, @"\d+").Value);
            StringBuilder path = new StringBuilder();
            string hex = Convert.ToString(number, 16);

            for (int i = 0; i <= hex.Length - 1; i++)
            {
                path.Append(separator, 1);
                path.Append(hex[i], 1);
            }

            return path.ToString().Remove(0, 1);
        }

        /// <summary>
        /// Uploads the bytes from memory under BucketName and BuildAwsKey's key. Any exception is
        /// logged and turned into false, so StoreReportAWS can fall back to local storage.
        /// </summary>
        async Task<bool> AWSUploadReportAsync(ReportInfo info)
        {
            //continuing the tradition of not covering the encrypted file on AWS since you need a local copy to decrypt

            try
            {
                string key = BuildAwsKey(info);

                using (TransferUtility fileTransferUtility = new TransferUtility(AWS))
                {
                    using (MemoryStream ms = new MemoryStream(info.AttachmentFileBytes))
                    {
                        await fileTransferUtility.UploadAsync(ms, BucketName, key);
                    }
                }

                return true;
            }
            catch (AmazonS3Exception amazonS3Ex)
            {
                Log.PostMessage($@"Error encountered uploading a report to AWS Storage!
Error: {amazonS3Ex.Message}
Stack: ReportRepository.AWSUploadReportAsync", "");
                return false;
            }
            catch (Exception ex)
            {
                Log.PostMessage($@"Error encountered uploading a report to AWS Storage!
Error: {ex.Message}
Stack: ReportRepository.AWSUploadReportAsync", "");
                return false;
            }
        }

        /// <summary>
        /// Folder the static timer prunes; it is shared by all instances.
        /// </summary>
        static string tempFolderToClean { get; set; }

        /// <summary>
        /// Held in a static field so the timer stays referenced and keeps firing.
        /// </summary>
        static System.Threading.Timer cleanupTimer;

        /// <summary>
        /// The first prune runs 15 minutes from now, then every 15 minutes; a second call replaces
        /// both the folder and the held timer.
        /// </summary>
        public static void CleanUpTempFolderEvery15(string folder)
        {
            tempFolderToClean = folder;
            cleanupTimer = new System.Threading.Timer(new TimerCallback(CleanUpTempFolder));
            cleanupTimer.Change(new TimeSpan(0, 15, 0), new TimeSpan(0, 15, 0)); //Time for first start, time for restart
        }

        /// <summary>
        /// Runs on a timer thread. Deletes files matching "_*.*" that were last written more than
        /// 15 minutes ago, skipping files that fail to delete.
        /// </summary>
        static void CleanUpTempFolder(object state)
        {
            var tempFiles = System.IO.Directory.EnumerateFiles(tempFolderToClean, @"_*.*");

            foreach (var item in tempFiles)
            {
                try
                {
                    DateTime t = System.IO.File.GetLastWriteTime(item);
                    var expires = t.AddMinutes(15);
                    if (expires < DateTime.Now)
                    {
                        System.IO.File.Delete(item);
                    }
                }
                catch { }
            }

            // Sums the collection counts of every generation below the highest. These counts are
            // cumulative, so once the sum passes 100 every later tick forces a collection.
            int collectionCount = 0;
            for (int i = 0; i < GC.MaxGeneration; i++)
            {
                collectionCount += GC.CollectionCount(i);
            }
            if (collectionCount > 100)
            {
                GC.Collect();
            }
        }
    }
}
