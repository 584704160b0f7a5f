/*
 * Enumerations for how methods are hosted and which kind of data call is made.
 */
namespace QuaneVo.Api.Data
{
    public enum MethodType { WebService, Assembly, Invalid}

    public enum DataObjectCallType
    {
        Schema,
        Data,
        FilterList
    }
}
