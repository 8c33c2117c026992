using System;

namespace Liquid
{
    /// <summary>
    /// Base for controls filled from DataSource. Setting DataSource alone does nothing. Subclasses
    /// must override DataBind, and the base version always throws.
    /// </summary>
    public class DataboundLiquidControl : LiquidControl
    {
        #region Member Variables
        private Object _dataSource;
        #endregion

        #region Properties
        // The source of the data the control is bound to.
        public virtual object DataSource { get { return _dataSource; } set { _dataSource = value; } }
        #endregion

        #region Methods
        // This function causes the databound control to populate itself from the DataSource.
        public virtual void DataBind()
        {
            // Throw exception with hint about what to do.
            throw new NotImplementedException("You must implement the method DataBind() in your control.");
        }
        #endregion
    }
}
