/*
 * Serves the MVC home page by rendering the default Index view.
 */
using System.Web.Mvc;

namespace Belnetia.Pridavex.Web.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }
    }
}
