using System.Collections.Generic;

namespace Welnodex.V16.Core.Interfaces.Helper
{
    /// <summary>
    /// Chart parameters.
    /// </summary>
    public class ChartParameters
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        public Dictionary<ParameterType, object> Data { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Helper.ChartParameters"/> class.
        /// </summary>
        public ChartParameters()
        {
            // Starts empty; this holds ParameterType keys, while ChartParameter holds
            // ChartParameterType keys.
            Data = new Dictionary<ParameterType, object>();
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Add the specified key and value.
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="value">Value.</param>
        public void Add(ParameterType key, object value)
        {
            // A duplicate key throws ArgumentException instead of replacing the earlier value.
            Data.Add(key, value);
        }
        #endregion
    }
}
