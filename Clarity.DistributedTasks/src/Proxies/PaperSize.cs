/*
 * Read-only paper size holding a name, a unit, a width and a height. It is filled either from a
 * server WebPaperSize or from explicit values.
 */
namespace Clarity.DistributedTasks.Proxies
{
    public class PaperSize
    {
        private string _name;
        private string _unit;
        private double _width;
        private double _height;

        /// <summary>
        /// Copies the four values once, so later changes to ps are not seen. A null ps throws
        /// NullReferenceException.
        /// </summary>
        internal PaperSize(TaskService.WebPaperSize ps)
        {
            _name = ps.Name;
            _unit = ps.Unit;
            _width = ps.Width;
            _height = ps.Height;
        }

        /// <summary>
        /// Unit is the last parameter, after width and height, unlike the order in which the fields
        /// are declared.
        /// </summary>
        internal PaperSize(string name, double width, double height, string unit)
        {
            _name = name;
            _unit = unit;
            _width = width;
            _height = height;
        }
        public string Name
        {
            get
            {
                return _name;
            }
        }

        public double Width
        {
            get
            {
                return _width;
            }
        }

        public double Height
        {
            get
            {
                return _height;
            }
        }

        public string Unit
        {
            get
            {
                return _unit;
            }
        }
    }
}
