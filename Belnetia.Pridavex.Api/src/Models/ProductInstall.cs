/*
 * Reports, as two booleans inside the ResultInfo envelope, whether a product is installed and
 * whether it is configured.
 */
using System;
using System.Web;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
	public class ProductInstall : ResultInfo
	{
		public Boolean Installed { get; set; }
		public Boolean Configured { get; set; }
	}
}
