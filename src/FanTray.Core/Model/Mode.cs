/*
 * Describes a mode by id, name, display colour, keyed curves and airflow options. Clone gives the
 * copy its own new dictionary of cloned curves and a cloned airflow object.
 */
namespace FanTray.Core.Model;

public sealed class Mode
{
    public required string Id { get; set; }
    public required string Name { get; set; }
    public string Color { get; set; } = "#E4E4E7";
    public Dictionary<string, Curve> Curves { get; set; } = [];
    public AirflowOptions Airflow { get; set; } = new();

    public Mode Clone(string id, string name, string color) => new()
    {
        Id = id,
        Name = name,
        Color = color,
        Curves = Curves.ToDictionary(kv => kv.Key, kv => kv.Value.Clone()),
        Airflow = Airflow.Clone()
    };
}
