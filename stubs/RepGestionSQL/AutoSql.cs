// Stand-in for the missing RepGestionSQL library (automatic SQL of models): only the members this back end calls.
namespace RepGestionSQL.AutoSql
{
    /// <summary>Marks a model whose members carry their SQL.</summary>
    public interface IAutoSql { }
}
