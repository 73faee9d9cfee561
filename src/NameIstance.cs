/*
 * Carries one instance name as a settable property.
 */
namespace SqlAnalyzer
{
    public class NameIstance
    {
        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
    }
}
