/*
 * Serves a page that has no handlers of its own and is reachable only under the ImagingOnly
 * policy.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace GalneZo.Core.Pages;

[Authorize(Policy = "ImagingOnly")]
public class GryphonWrapperModel() : PageModel;
