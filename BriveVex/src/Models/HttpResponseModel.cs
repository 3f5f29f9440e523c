/*
 * A response envelope with a status code, error text and a payload. Each factory returns a new
 * instance: OnSuccess sets 200 with the data and no error, OnFailure sets 400 and OnNotFound sets
 * 404, both with the error text and no data. The factories never read or change the instance they
 * are called on, so they are used as new HttpResponseModel().OnSuccess(x).
 */
using System.Net;

namespace BriveVex.Models
{
    public class HttpResponseModel
    {
        public int StatusCode { get; set; }
        public string Error { get; set; }
        public object Data { get; set; }
        public HttpResponseModel OnSuccess(object data)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.Data = data;
            model.StatusCode = (int)HttpStatusCode.OK;
            model.Error = null;
            return model;
        }
        public HttpResponseModel OnFailure(string Error)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.Data = null;
            model.StatusCode = (int)HttpStatusCode.BadRequest;
            model.Error = Error;
            return model;
        }
        public HttpResponseModel OnNotFound(string Error)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.Data = null;
            model.StatusCode = (int)HttpStatusCode.NotFound;
            model.Error = Error;
            return model;
        }
    }
}
