/*
 * Carries a page of rows in the older jQuery DataTables reply format, with an untyped row list.
 */
using System.Collections;

namespace Belnetia.Pridavex.Api.Models
{
	public class JqueryDataTablePager
	{
		public string sEcho { get; set; }
		public int iTotalRecords { get; set; }
		public int iTotalDisplayRecords { get; set; }
		public string GridTitle { get; set; }
		public IList aaData { get; set; }
	}
}
