using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using QRCoder;
using Microsoft.AspNetCore.Mvc;
using System.Web;

namespace ExtensionsCore.Controllers {
    [Route("api/[controller]")]
    public class QrCodeController : Controller {
        [HttpPost]
        public FileContentResult CodeGeneratorPost([FromBody]string value)
        {
            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(value, QRCodeGenerator.ECCLevel.Q);
            QRCode qrCode = new QRCode(qrCodeData);
            Bitmap qrCodeImage = qrCode.GetGraphic(20);
            byte[] qrBytes = ConvertToByteArray(qrCodeImage);
            return File(qrBytes, "image/png");
        }

        [HttpGet()]
        public FileContentResult CodeGeneratorGet(string value, int size=20)
        {
            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(HttpUtility.UrlDecode(value), QRCodeGenerator.ECCLevel.Q);
            QRCode qrCode = new QRCode(qrCodeData);
            Bitmap qrCodeImage = qrCode.GetGraphic(size);
            byte[] qrBytes = ConvertToByteArray(qrCodeImage);
            return File(qrBytes, "image/png");
        }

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
