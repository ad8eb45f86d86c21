using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace Belnetia.Pridavex.Api.Models
{
	/// <summary>
	/// This is a silly little class that returns jsonp-formatted data to a controller method. It is used when an ajax call is made
	/// from a different server than the one delivering the javascript to the browser. Every other call goes through nginx, which
	/// then proxies the call to the websites/krest. We don't want to do that for this (we might have to allow users to enter in
	/// urls that point elsewhere for integration with external services, since we don't have a js proxy)
	/// </summary>
	public class JsonpResult : JsonResult
	{
		private Object Data;

		public JsonpResult()
		{
		}

		public JsonpResult(Object Data)
		{
			this.Data = Data;
		}

		public override void ExecuteResult(ControllerContext ControllerContext)
		{
			if (ControllerContext != null)
			{
				var response = ControllerContext.HttpContext.Response;
				var request = ControllerContext.HttpContext.Request;

				string callback = request["callback"];
				if (string.IsNullOrEmpty(callback) || !Regex.IsMatch(callback, @"^[A-Za-z_$][A-Za-z0-9_$]*(\.[A-Za-z_$][A-Za-z0-9_$]*)*$"))
				{
					throw new Exception("Callback function name (letters, digits, _, $ and dots) must be provided in the request!");
				}
				response.ContentType = "application/x-javascript";
				if (Data != null)
				{
					var serializer = new JavaScriptSerializer();
					response.Write(string.Format("{0}({1});", callback, serializer.Serialize(Data)));
				}
			}
		}
	}
}
