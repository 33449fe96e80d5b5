using System.Collections.Generic;

namespace Welnodex.V16.Core.Interfaces.Helper
{
    /// <summary>
    /// Chart parameter.
    /// </summary>
    public class ChartParameter
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        public Dictionary<ChartParameterType, object> Data { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ChartParameter"/> class.
        /// </summary>
        public ChartParameter()
        {
            // Created empty so Add can be called straight away; setting Data to null later makes
            // Add throw.
            Data = new Dictionary<ChartParameterType, object>();
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Add the specified key and value.
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="value">Value.</param>
        public void Add(ChartParameterType key, object value)
        {
            // Dictionary.Add throws ArgumentException if the key is already present, so each
            // parameter type can be added only once; use the indexer to overwrite.
            Data.Add(key, value);
        }
        #endregion
    }
}
