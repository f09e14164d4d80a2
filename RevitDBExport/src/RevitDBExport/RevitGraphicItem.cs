/*
 * Holds one drawn item's graphic text, its X and Y bounding extents, a drawing order and a primary
 * flag, as plain get/set properties that accept any value without checks.
 */
namespace RevitDBExport {
    class RevitGraphicItem
    {
        /// <summary>
        /// Minimums start at 9.999999E+06 and maximums at -9.999999E+06, so until set, each axis
        /// has min greater than max and the box is empty.
        /// </summary>
        protected double _minValueX = 9.999999E+06;
        protected double _maxValueX = -9.999999E+06;
        protected double _minValueY = 9.999999E+06;
        protected double _maxValueY = -9.999999E+06;
        /// <summary>
        /// Defaults are a z-index of 10 and primary true.
        /// </summary>
        protected int _zIndex = 10;
        protected bool _isPrimary = true;

        /// <summary>
        /// Stays null until assigned, so GraphicsString returns null for a new item.
        /// </summary>
        protected string _graphicString = null;

        public string GraphicsString 
        {
            get
            {
                return _graphicString;
            }
            set
            {
                _graphicString = value;
            }
        }

        public double MinValueX 
        { 
            get
            {
                return _minValueX;
            }
            set
            {
                _minValueX = value;
            }
        }
        public double MinValueY
        {
            get
            {
                return _minValueY;
            }
            set
            {
                _minValueY = value;
            }
        }

        public double MaxValueX
        {
            get
            {
                return _maxValueX;
            }
            set
            {
                _maxValueX = value;
            }
        }
        public double MaxValueY
        {
            get
            {
                return _maxValueY;
            }
            set
            {
                _maxValueY = value;
            }
        }

        public int Zindex
        {
            get
            {
                return _zIndex;
            }
            set
            {
                _zIndex = value;
            }
        }
        

        public bool IsPrimary
        {
            get
            {
                return _isPrimary;
            }
            set
            {
                _isPrimary = value;
            }
        }

        /// <summary>
        /// Does no work; every starting value comes from the field initializers.
        /// </summary>
        public RevitGraphicItem()
        {
        }
    }
}
