/*
 * Turns text into a PNG QR code image over HTTP. The POST action takes the text from the request
 * body and always draws 20 pixels per module. The GET action URL-decodes a query value and takes a
 * caller-chosen pixel size, capped by MaxImageSide. Both actions build QR data at error-correction
 * level Q, draw a Bitmap, and hand it to ConvertToByteArray, which encodes it as PNG in memory.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using QRCoder;
using Microsoft.AspNetCore.Mvc;
using System.Web;

namespace ExtensionsCore.Controllers {
    [Route("api/[controller]")]
    public class QrCodeController : Controller {
        /// <summary>
        /// This is the upper bound, in pixels, on one side of a GET image; it is divided by the
        /// module count to cap pixels per module.
        /// </summary>
        private const int MaxImageSide = 4000;

        /// <summary>
        /// With a fixed 20 pixels per module, the image side grows with the text's module count and
        /// has no cap.
        /// </summary>
        [HttpPost]
        public FileContentResult CodeGeneratorPost([FromBody]string value)
        {
            using QRCodeGenerator qrGenerator = new QRCodeGenerator();
            using QRCodeData qrCodeData = qrGenerator.CreateQrCode(value, QRCodeGenerator.ECCLevel.Q);
            using QRCode qrCode = new QRCode(qrCodeData);
            using Bitmap qrCodeImage = qrCode.GetGraphic(20);
            byte[] qrBytes = ConvertToByteArray(qrCodeImage);
            return File(qrBytes, "image/png");
        }

        /// <summary>
        /// For example, 29 modules give 4000 / 29 = 137 with integer division, so size=20 stays 20,
        /// while size=500 becomes 137 and draws 137 × 29 = 3973 pixels a side.
        /// </summary>
        [HttpGet()]
        public FileContentResult CodeGeneratorGet(string value, int size=20)
        {
            using QRCodeGenerator qrGenerator = new QRCodeGenerator();
            using QRCodeData qrCodeData = qrGenerator.CreateQrCode(HttpUtility.UrlDecode(value), QRCodeGenerator.ECCLevel.Q);
            using QRCode qrCode = new QRCode(qrCodeData);
            // The image is kept to MaxImageSide pixels a side.
            using Bitmap qrCodeImage = qrCode.GetGraphic(Math.Min(size, MaxImageSide / qrCodeData.ModuleMatrix.Count));
            byte[] qrBytes = ConvertToByteArray(qrCodeImage);
            return File(qrBytes, "image/png");
        }

        /// <summary>
        /// ToArray copies the buffer, so the returned bytes remain valid after the stream is
        /// disposed.
        /// </summary>
        private static byte[] ConvertToByteArray(System.Drawing.Image img) {
            using (MemoryStream ms = new MemoryStream()) {
                // Save to memory using the Png format
                img.Save(ms, ImageFormat.Png);
                // read to end
                return ms.ToArray();
            }
        }

    }

}
