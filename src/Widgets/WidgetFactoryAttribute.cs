/*
 * Defines an attribute, allowed only on classes, that tags a class with a name fixed at
 * construction.
 */
using System;
using System.Web.UI;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Visualization;

namespace QuaneVo.Api.Widgets
{
    [AttributeUsage(AttributeTargets.Class)]
    public class WidgetFactoryAttribute : Attribute
    {
        public readonly string Name;

        public WidgetFactoryAttribute(string name)
        {
            Name = name;
        }
    }
}
