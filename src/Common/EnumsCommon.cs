using System;
using System.Collections.Generic;

namespace QuaneVo.Api.Common
{
	public enum InputSanitizationMethod
	{
		Aggressive, //The default method of input sanitizaion through Microsoft's Anti-Cross Site Scripting Library
		Safe        //Experimental input sanitization method that does a less encompassing scan of reserved/disallowed iput
	}
    /// <summary>
    /// This type indicates whether changes should be persisted in this instance.
    /// </summary>
    public enum ConfigType { STATIC, DYNAMIC }
    /*----------------------------------------------------------
        Elements
    ----------------------------------------------------------*/

    /// <summary>
    /// What type of Lanvalin type is the element.
    /// </summary>
    public enum LanvalinObjectType
    {
        Entity
    }

    /// <summary>
    /// The typical types of creation functions emitted in editing contexts in report
    /// creation
    /// </summary>
    public enum UdfFunctionType { Formula, Event }


    /// <summary>
    /// This type determines the types of functions contained in the function registry of
    /// QuaneVo. Unset will be treated as a program error.
    /// </summary>
    public enum UdfFunctionAvailableType { Unset, Formula, Filter, CustomAggregate }

    /// <summary>
    /// Values include storage kinds such as Azure and S3 next to path forms such as Virt, Abs and
    /// Url.
    /// </summary>
    public enum PathKindType { None, Virt, Abs, Url, Assembly, Azure, S3 }

	public enum HtmlTableColumnTemplateType 
	{
		None,
		Dropdown,
		Button,
		Checkbox, 
		RowDeleteButton,
		RowUpButton,
		RowDownButton,
		RowMoveButton,
		RowEditButton,
		Custom, 
		TextInput
	};

	public enum HtmlTableColumnTemplateDropdownItemType
	{
		Option,
		BeginOptGroup,
		EndOptGroup
	}

	public enum HtmTableColumnType
	{
		Default,
		RowHeader,
		Numbered
	}

	public enum WrUserMessageType
	{
		Id,
		Text,
		IdOrText
	}

	public enum wrCustomOptionType { Int, Decimal, Bool, Text, List };

	public enum SameSiteCookiesMode { Default, Off };

	public enum wrFieldPanelItemType { Text, Formula, Image };

    public enum ConditionalBoolean
    {
        Default,
        True,
        False
    }

	public enum CollectionAction { Add, Remove, Clear }

	public enum FilterableType { All, None, Dynamic, Static, Default }

	public enum FunctionMode { Design, Execute, Schedule, Edit, ExecuteSql }

	public enum SessionStorageMethod { InMemory, Diff }

	public enum SupportedECMAScriptVersion { ES5, ES6 }

	/// <summary>
	/// Internal data carried with a debug package.
	/// </summary>
	internal struct DebugPackageMetadata
	{
		public int TicketId;
		public string ContactEmail;
	}

	internal struct MemoryRef
	{
		/// <summary>
		/// Held through a weak reference, so the object may be collected; check the target before
		/// using it.
		/// </summary>
		public WeakReference weakReference;
		public DateTime timeStamp;
		public string ajaxRequest;
	}

	/// <summary>
	/// The old id is passed so that lookups keyed by it can be updated.
	/// </summary>
	internal delegate void ObjectIdentityChangeDelegate(ConfigObj obj, string oldId);
}
