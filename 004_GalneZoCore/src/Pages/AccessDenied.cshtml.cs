/*
 * Empty page model: the access-denied page renders with no handler logic.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace GalneZo.Core.Pages
{
    public class AccessDeniedModel : PageModel
	{
    }
}
