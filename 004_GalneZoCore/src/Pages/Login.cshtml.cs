using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace GalneZo.Core.Pages;

[Authorize(Policy = "VerificationOnly")]
public class LoginModel : PageModel
{
    public static string Password { get; set; }

    public IActionResult OnPost(string returnUrl = null)
    {
        var password = Request.Form["Password"].ToString();

        if(password != Password)
        {
            ViewData["ErrorMessage"] = "Invalid credentials.";
            return Page();
        }

        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, "Anonymous"), //we don't care about the user here. The access is controlled by the verification code
            new(ClaimTypes.Role, "Verification"),
        };

        var claimsIdentity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
        var authProperties = new AuthenticationProperties
        {
            IsPersistent = true
        };

        HttpContext.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            new ClaimsPrincipal(claimsIdentity),
            authProperties);

        if (returnUrl == null || !Url.IsLocalUrl(returnUrl))
        {
            returnUrl = Url.Page("/Default");
        }
        
        // Redirect them back to the page that they came from or the default page.
        return LocalRedirect(returnUrl);
    }
}
