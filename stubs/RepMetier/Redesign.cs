// Stand-in for the missing RepMetier library: only the members this back end calls (the models import these two names, nothing of them is used).
namespace RepMetier.Metier.Catalog.Redesign
{
    public class Critmod { }
    public static class Searching { }
}
