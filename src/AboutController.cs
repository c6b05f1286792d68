using Microsoft.AspNetCore.Mvc;
using Selmeria.Device.Job;

namespace DeviceSearchUtility.Controllers {
    /// <summary>
    /// Routes resolve to api/v1/utility/About, since [controller] drops the "Controller" suffix.
    /// </summary>
    [Route("api/v1/utility/[controller]")]
    [ApiController]
    public class AboutController : ControllerBase
    {
        public class ResponseAbout
        {
            public ResponseAboutData data { get; set; }

        }
        public class ResponseAboutData
        {
            public string softwareName { get; set; }
            public string version { get; set; }
            public string buildDate { get; set; }
        }

        [HttpGet]      
        [ProducesResponseType(typeof(ResponseAbout), 200)]
        public ObjectResult GetAboutInfo()
        {
            ResponseAbout response = new ResponseAbout();
            response.data = new ResponseAboutData();

            String path = Path.Combine(Setting.wwwrootPath, "assets", "verinfo");            // Assign the path to the file
            
            if (System.IO.File.Exists(path))
            {
                String verinfo = System.IO.File.ReadAllText(path);                          // Read the file
                // The verinfo file must hold the labels Product, Version, Date and Company in that
                // order. Each field is cut from its own label up to the next one, so reordering or
                // dropping a label breaks the lengths below.
                int indexOfProduct = verinfo.IndexOf("Product");    // Find the index of the product
                int indexOfVersion = verinfo.IndexOf("Version");        // Find the index of the version
                int indexOfDate = verinfo.IndexOf("Date");              // Find the index of the date
                int indexOfCompany = verinfo.IndexOf("Company");            // Find the index of the company

                String productName = verinfo.Substring(indexOfProduct, (indexOfVersion - indexOfProduct));
                response.data.softwareName = GetValue(productName);

                String version = verinfo.Substring(indexOfVersion, (indexOfDate - indexOfVersion));
                response.data.version = "v" + GetValue(version);

                String date = verinfo.Substring(indexOfDate, (indexOfCompany - indexOfDate));
                response.data.buildDate = "Build " + GetValue(date);

            }
            else
            {
                // With no verinfo file the endpoint still answers 200, with fixed placeholder
                // values.
                response.data.softwareName = "Device Search Utility";
                response.data.version = "N/A";
                response.data.buildDate = "N/A";
            }
            
            return StatusCode(200,response);
        }

        [NonAction]
        public string GetValue(string str)
        {
            int indexOfColon = str.IndexOf(":");    // Find the index of the colon
            int indexOfNewLine = str.IndexOf("\r"); // Find the index of the newline
            // The value starts five characters after the colon and ends before the first "\r". For
            // example, "Version:    1.2\r\n" has its colon at 7, so the value starts at 12 and has
            // length 15-7-5 = 3, giving "1.2".
            str = str.Substring(indexOfColon+5, indexOfNewLine-indexOfColon-5); // Remove the unnecessary characters

            return str;
        }
    }
}
