// Stand-in for the application framework's licensed feature (PlantAnApp).
namespace PlantAnApp.Licensing.Model
{
    public class Feature
    {
        public Feature(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
