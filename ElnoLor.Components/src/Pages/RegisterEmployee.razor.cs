/*
 * Renders a self-service employee sign-up card at /register-employee and submits it through the
 * injected auth service. BuildRenderTree builds the markup by hand, and AddField emits each
 * labelled input bound to a property of the private model. When data-annotation validation passes,
 * the form calls HandleRegister, which checks the business ID, registers the employee, and either
 * navigates home or stores an error message. The isBusy and errorMessage fields carry that outcome
 * into the next render. After the first render, a user who is already authenticated is sent to the
 * home page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using ElnoLor.Components.Layout;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;

namespace ElnoLor.Components.Pages;

[Route("/register-employee")]
[Layout(typeof(AuthLayout))]
public class RegisterEmployee : LocalizedComponentBase
{
    /// <summary>
    /// Form state checked by DataAnnotationsValidator before submission, so HandleRegister only
    /// runs once every Required, length and email rule here passes.
    /// </summary>
    private sealed class RegisterEmployeeModel
    {
        [Required(ErrorMessage = "Business ID is required.")]
        public string BusinessId { get; set; } = "";

        [Required(ErrorMessage = "Employee ID is required.")]
        [MaxLength(20)]
        public string EmployeeLocalId { get; set; } = "";

        [Required(ErrorMessage = "Your full name is required.")]
        [MaxLength(200)]
        public string DisplayName { get; set; } = "";

        [Required(ErrorMessage = "Email is required.")]
        [EmailAddress(ErrorMessage = "Enter a valid email address.")]
        public string Email { get; set; } = "";

        [Required(ErrorMessage = "Password is required.")]
        [MinLength(8, ErrorMessage = "Password must be at least 8 characters.")]
        public string Password { get; set; } = "";
    }

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private Services.IAuthService Auth { get; set; } = null!;

    /// <summary>
    /// The form binds to this single instance for the component's lifetime, and HandleRegister
    /// reads its values when the form is submitted.
    /// </summary>
    private RegisterEmployeeModel model = new();
    private bool isBusy;
    private string? errorMessage;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "auth-card");
        builder.AddMarkupContent(2, "<div class=\"auth-card__logo\"><img src=\"images/elnolor-logo.svg\" alt=\"ElnoLor\" class=\"auth-card__logo-img\">\n        <h1 class=\"auth-card__title\">ElnoLor</h1></div>");

        builder.OpenElement(3, "h2");
        builder.AddAttribute(4, "class", "auth-card__heading");
        builder.AddContent(5, Localizer.T("RegisterEmployeeHeading"));
        builder.CloseElement();

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "auth-card__sub");
        builder.AddContent(8, Localizer.T("RegisterEmployeeSub"));
        builder.CloseElement();

        // Shown only when a previous submit set a non-blank message; HandleRegister clears it at
        // the start of each attempt.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "auth-alert auth-alert--error");
            builder.AddContent(11, errorMessage);
            builder.CloseElement();
        }

        builder.OpenComponent<EditForm>(12);
        builder.AddComponentParameter(13, "Model", model);
        // OnValidSubmit skips HandleRegister while any field fails validation, so invalid input
        // never reaches the auth service.
        builder.AddComponentParameter(14, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleRegister));
        // The sequence numbers in this fragment start again at 0 because the fragment builds its
        // own frame list, separate from the outer builder's.
        builder.AddComponentParameter(15, "ChildContent", (RenderFragment<EditContext>)(context => form =>
        {
            form.OpenComponent<DataAnnotationsValidator>(0);
            form.CloseComponent();

            AddField(form, 1, "businessId", Localizer.T("SettingsBusinessId"), "e.g. 3f2a1c9e-…",
                model.BusinessId, value => model.BusinessId = value, () => model.BusinessId);
            AddField(form, 2, "employeeLocalId", Localizer.T("SettingsEmployeeIdLabel"), "e.g. 1024",
                model.EmployeeLocalId, value => model.EmployeeLocalId = value, () => model.EmployeeLocalId);
            AddField(form, 3, "displayName", Localizer.T("RegisterEmployeeYourFullName"), "e.g. Alex Johnson",
                model.DisplayName, value => model.DisplayName = value, () => model.DisplayName);
            AddField(form, 4, "email", Localizer.T("RegisterYourEmailAddress"), "you@example.com",
                model.Email, value => model.Email = value, () => model.Email, "email", "email");
            AddField(form, 5, "password", Localizer.T("RegisterChoosePassword"), "At least 8 characters",
                model.Password, value => model.Password = value, () => model.Password, "password", "new-password");

            form.OpenElement(6, "button");
            form.AddAttribute(7, "type", "submit");
            form.AddAttribute(8, "class", "btn btn-primary auth-card__submit");
            // Blocks repeat clicks while a registration call is in flight.
            form.AddAttribute(9, "disabled", isBusy);
            form.AddContent(10, isBusy ? Localizer.T("RegisterCreatingAccount") : Localizer.T("RegisterEmployeeCreateAccountButton"));
            form.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "auth-card__switch");
        builder.AddContent(18, Localizer.T("RegisterAlreadyHaveAccount"));
        builder.AddContent(19, " ");
        builder.OpenElement(20, "a");
        builder.AddAttribute(21, "href", "/login");
        builder.AddContent(22, Localizer.T("SignIn"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(23, "p");
        builder.AddAttribute(24, "class", "auth-card__switch");
        builder.AddContent(25, Localizer.T("RegisterEmployeeAreYouManager"));
        builder.AddContent(26, " ");
        builder.OpenElement(27, "a");
        builder.AddAttribute(28, "href", "/register");
        builder.AddContent(29, Localizer.T("LoginCreateBusinessAccount"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Emits one label, one InputText and its ValidationMessage for a model property. The setValue
    /// callback writes user edits back to the model. The field expression tells the EditContext and
    /// the ValidationMessage which property the input belongs to.
    /// </summary>
    private void AddField(RenderTreeBuilder builder, int sequence, string id, string label, string placeholder,
        string value, Action<string> setValue, Expression<Func<string>> field,
        string? type = null, string? autocomplete = null)
    {
        // The region gives each call its own sequence-number space, so the fixed numbers 0 to 15
        // below can be reused by all five fields without clashing.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "auth-field");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", id);
        builder.AddContent(4, label);
        builder.CloseElement();

        builder.OpenComponent<InputText>(5);
        builder.AddComponentParameter(6, "id", id);
        // Skipped sequence numbers are fine here: they only need to be constant per call site and
        // increasing, not contiguous.
        if (type != null) builder.AddComponentParameter(7, "type", type);
        if (autocomplete != null) builder.AddComponentParameter(8, "autocomplete", autocomplete);
        builder.AddComponentParameter(9, "placeholder", placeholder);
        builder.AddComponentParameter(10, "class", "form-control");
        builder.AddComponentParameter(11, "Value", value);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(13, "ValueExpression", field);
        builder.CloseComponent();

        builder.OpenComponent<ValidationMessage<string>>(14);
        builder.AddComponentParameter(15, "For", field);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The check runs once, after the first render only, so a later re-render never repeats the
    /// redirect.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        if (await Auth.IsAuthenticatedAsync())
            Navigation.NavigateTo("/", replace: false);
    }

    private async Task HandleRegister()
    {
        // The finally block resets isBusy on every exit path, including the early return for a bad
        // ID and any exception from the auth call.
        isBusy = true; errorMessage = null;
        try
        {
            var businessId = model.BusinessId.Trim();
            // Required only rejects empty input, so this extra check rejects text that is not a
            // GUID. For example, "  3f2a1c9e-…  " with a full GUID trims and parses, while "1024"
            // fails and shows the localized error.
            if (!Guid.TryParse(businessId, out _))
            {
                errorMessage = Localizer.T("RegisterEmployeeInvalidBusinessId");
                return;
            }

            // The business ID, employee ID and name are passed trimmed. The email and password are
            // passed exactly as typed.
            var result = await Auth.RegisterEmployeeAsync(
                businessId,
                model.EmployeeLocalId.Trim(),
                model.DisplayName.Trim(),
                model.Email,
                model.Password);
            // On failure the service's message is shown as is. Because the EventCallback targets
            // this component, it re-renders after the handler completes, which shows the message
            // and re-enables the button.
            if (result.Success) Navigation.NavigateTo("/", replace: false);
            else errorMessage = result.Message;
        }
        finally { isBusy = false; }
    }
}
