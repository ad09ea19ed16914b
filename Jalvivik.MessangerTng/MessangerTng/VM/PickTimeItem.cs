/*
 * Pairs a display name with an hours value, both kept as strings.
 */
namespace Jalvivik.MessangerTng.VM
{
    public class PickTimeItem
    {
        public string Name { get; set; }
        public string Hours { get; set; }
    }
}
