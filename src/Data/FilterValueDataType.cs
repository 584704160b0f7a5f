using QuaneVo.Api.Common;

namespace QuaneVo.Api.Data
{
    /// <summary>
    /// Type of a filter value or formula result, as the type codes of Constants.DataType (the codes
    /// of Parameter.DataType and Filter.DataType), plus MISMATCH for a formula whose branches return
    /// incompatible types.
    /// </summary>
    public enum FilterValueDataType
    {
        STRING = Constants.DataType.Character,
        DATE = Constants.DataType.Date,
        DATETIME = Constants.DataType.DateTime,
        TIME = Constants.DataType.Time,
        INT = Constants.DataType.Integer,
        DECIMAL = Constants.DataType.Decimal,
        BOOLEAN = Constants.DataType.Boolean,
        IMAGE = Constants.DataType.Image,
        MISMATCH = -2
    }

    /// <summary>
    /// Type of the values of a filter's dropdown list, as the type codes of Constants.DataType.
    /// </summary>
    public enum wrDataObjectFilterDataType
    {
        String = Constants.DataType.Character,
        Date = Constants.DataType.Date,
        DateTimeOffset = Constants.DataType.DateTime,
        Time = Constants.DataType.Time,
        Integer = Constants.DataType.Integer,
        Decimal = Constants.DataType.Decimal,
        Currency = Constants.DataType.Currency,
        FormattedNumber = Constants.DataType.Float,
        Guid = Constants.DataType.Guid,
        Boolean = Constants.DataType.Boolean
    }
}
