// Stand-in for the missing TemplateObjet library: only the members this back end calls.
namespace TemplateObjet.API.Web
{
    /// <summary>Imported with "using static"; nothing of it is called.</summary>
    public static class WebFormsBuilder { }
}
