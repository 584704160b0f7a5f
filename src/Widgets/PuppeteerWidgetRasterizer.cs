/*
 * Renders widgets to bitmaps through one rasterizer object that all instances share. The first
 * constructor call, under a lock, builds one HTML page holding the scripts for every widget type.
 * It then loads the rasterizer assembly by name and creates the object with that page. Only that
 * first call's page info shapes the page and the chromium path. Rasterize turns each widget's
 * parcel into JSON and calls the object's GetImage by reflection. CloseChromimumProcesses disposes
 * the shared object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVo.Api.Common;
using QuaneVo.Api.Programmability;
using System.Reflection;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing;
using Newtonsoft.Json;

namespace QuaneVo.Api.Widgets
{
	public class PuppeteerWidgetRasterizer
	{
		/// <summary>
		/// Guards the one-time creation of the static assembly, type and instance below.
		/// </summary>
		private static object __lockObj = new object();

		private PageInfo pageInfo;

		private int maxBrowsers = SystemConfiguration.MaxPuppeteerPages;
		private int maxPageWait = SystemConfiguration.MaxWaitForPuppeteerResource;
		private static object rasterizerClassInstance = null;
		private string rasterizerAssemblyDll = "LanvalinPuppeteerRasterizer";
		private static Type rasterizerType = null;
		private static Assembly rasterizerAssembly = null;

		private string rasterizerClassName = "LanvalinPuppeteerRasterizer.PuppeteerRasterizer";

		/// <summary>
		/// Initializes a new instance of the <see cref="PuppeteerWidgetRasterizer"/> class.
		/// </summary>
		/// <param name="pageInfo">The page info.</param>
		public PuppeteerWidgetRasterizer(PageInfo pageInfo)
		{
			this.pageInfo = pageInfo;

			// The null check sits inside the lock, so two threads constructing at once create only
			// one instance.
			lock (__lockObj)
			{
				if (rasterizerClassInstance == null)
				{
					string rasterizerHTML = CreateImageHtml();
					rasterizerAssembly = Assembly.Load(this.rasterizerAssemblyDll);
					rasterizerType = rasterizerAssembly.GetType(this.rasterizerClassName);
					// The arguments must match a constructor on the loaded type in this order:
					// page HTML, browser path, page limit, wait limit.
					rasterizerClassInstance = Activator.CreateInstance(rasterizerType,
						rasterizerHTML, chromiumBin, maxBrowsers, maxPageWait);

					if (rasterizerClassInstance == null)
					{
						throw new Exception(String.Format("Unable to create instance of requested class: {0}", this.rasterizerClassName));
					}
				}
			}
		}

		public static void CloseChromimumProcesses()
		{
			if (rasterizerClassInstance != null)
			{
				(rasterizerClassInstance as IDisposable).Dispose();
			}
		}

	

		/// <summary>
		/// Gets the chromium bin.
		/// </summary>
		/// <value>The chromium bin.</value>
		private string chromiumBin
		{
			get
			{
				// Unix uses the bare "chrome" binary, and other platforms use "chrome.exe", both
				// under the bin path's chromium folder.
				if (Environment.OSVersion.Platform == PlatformID.Unix)
				{
					return Path.Combine(pageInfo.SetupData.BinPath, "chromium", "chrome");
				}
				else
				{
					return Path.Combine(pageInfo.SetupData.BinPath, "chromium", "chrome.exe");
				}
			}
		}

		/// <summary>
		/// Renders the specified widget.
		/// </summary>
		/// <param name="widget">The widget to render.</param>
		/// <param name="zoomFactor">Any adjustments to the image zooming.</param>
		/// <returns>a bitmap image of the widget; otherwise, null.</returns>
		public Bitmap Rasterize(Widget widget, double zoomFactor = 1)
		{
			var widgetParcel = new {
				Parcel = widget.GetWidgetParcel(false, null, true),
				JavascriptClassName = widget.JavascriptClassName
			};

			var parcelJson = JsonConvert.SerializeObject(widgetParcel);			
			try
			{
				// GetImage is looked up by name on every call, and its arguments are JSON, width,
				// height and zoom. The "as" cast yields null if the result is not a Bitmap.
				return rasterizerType.GetMethod("GetImage").Invoke(rasterizerClassInstance, new Object[] { parcelJson, widget.Width, widget.Height, zoomFactor }) as Bitmap;
			}
			catch(Exception e)
			{
				// Any failure is logged and turned into null. This includes an exception inside
				// GetImage, which reflection wraps in TargetInvocationException.
				Logger.Instance("Lanvalin Logger").Error("Exception occurred while attempting to render a widget!", e);
				return null;
			}
		}

		private string CreateImageHtml()
		{
			var sb = new StringBuilder("<html><head>");

			// The common scripts come first so that the widget scripts added after them can use
			// them.
			sb.AppendFormat(@"<script type='text/javascript'>{0}</script>", new StreamReader(WidgetFactory.CommonJavascriptSrc).ReadToEnd());
			List<string> remoteScriptUrls = new List<string>();
			List<string> internalScriptUrls = new List<string>();
			// Gathers scripts from every widget type, because the one shared page must be able to
			// render any widget.
			foreach (string name in WidgetFactory.WidgetNames)
			{
				WidgetFactory wf = WidgetFactory.GetInstance(name);
				foreach (string javascriptUrl in wf.RemoteJavascriptUrls)
				{
					var fullUrl = javascriptUrl;
					if (name == "GoogleMap")
					{
						// The key is appended with no separator, so the GoogleMap URLs must
						// already end where a key can follow.
						fullUrl += pageInfo.SetupData.General.GoogleMapJSAPIKey;
					}
					// Removes duplicate URLs while keeping first-seen order.
					if (!remoteScriptUrls.Contains(fullUrl))
						remoteScriptUrls.Add(fullUrl);
				}
				foreach (string javascript in wf.InternalJavascriptFiles)
				{
					if (!internalScriptUrls.Contains(javascript))
						internalScriptUrls.Add(javascript);
				}
			}
			foreach (string url in remoteScriptUrls)
			{
				sb.AppendFormat(@"<script type='text/javascript' src='{0}'></script>", url);
			}
			//Get all internal scripts
			sb.AppendFormat(@"<script type='text/javascript'>{0}</script>", new StreamReader(WidgetFactory.GetJavascriptSrcFromResources(internalScriptUrls.ToArray())).ReadToEnd());

			// onPageLoad sets up Utilities and flags window.lanvalinLoaded. Each loadWidget call
			// removes the previous widget div, so the page can be reused. It returns a Promise
			// that resolves when rendering completes. Braces are doubled because AppendFormat
			// reads single braces as placeholders.
			sb.AppendFormat(@"
				<script type='text/javascript'>
					function onPageLoad()
					{{					
						var languageDict = {1};
						wrQuaneVoContainer = document.body; // This needs to be initialized for Utilities
						Utilities = new UtilitiesClass(true);
						Utilities.Initialize(languageDict);
						window.lanvalinLoaded = true;
					}}

					function loadWidget(data)
					{{
						var parcel = data.widgetParcel;

						const existingWidgetDiv = document.querySelector('[data-widgetdiv]');
						if (existingWidgetDiv) existingWidgetDiv.remove();
						var widgetDiv = wrWidgetFactoryClass.CreateWidgetDiv(parcel);
						widgetDiv.style.visibility = 'hidden';
						document.body.appendChild(widgetDiv);

						var widget = wrWidgetFactoryClass.CreateWidget(data.widgetClassName);

						return new Promise((resolve, reject) => {{
							var options = {{
								container: widgetDiv, 
								widgetParcel: parcel,
								isDesigner: false,
								isExecution: true,
								isStaticExecution:true,
								onRenderCompleteFn: function() {{ widgetDiv.style.visibility = 'visible'; resolve(); }}
								}};
							widget.Update(options);
						}});
					}}

					window.onload = onPageLoad;
				</script>
				</head>
				<body style='margin:0'>
					<input type='hidden' id='wrSettings' value='{0}'>
				</body>
				</html>", SandboxUtilitySettingsJson, SandboxLanguageDictJson);

			return sb.ToString();
		}

		private string SandboxUtilitySettingsJson
		{
			get
			{
				// Encoded for an HTML attribute because it goes inside the hidden input's
				// value='…'.
				return Json.Serialize(new
				{
					dateFormats = ClientCellFormat.Load(pageInfo),
					uiActionEvents = pageInfo.SetupData.ActionEvents.GetInitialUIData()
				}, false, Json.Encoding.HtmlAttribute);
			}
		}

		private string SandboxLanguageDictJson
		{
			get
			{
				// Left unencoded because it is inserted directly as a JavaScript object literal.
				return Json.Serialize(pageInfo.LanguageDict.Dict, false, Json.Encoding.None);
			}
		}
	}
}
