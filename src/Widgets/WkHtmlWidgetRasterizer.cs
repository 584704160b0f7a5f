using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing;
using QuaneVo.Api.Common;
using QuaneVo.Api.Programmability;

namespace QuaneVo.Api.Widgets
{
	/// <summary>
	/// Renders one widget per call by starting the external wkhtmltoimage program and working
	/// through temporary files.
	/// </summary>
	internal class WkHtmlWidgetRasterizer
	{

		/// <summary>
		/// One GUID per instance, so every Rasterize call on the same instance uses the same file
		/// names.
		/// </summary>
		private string IMAGE_GUID = Guid.NewGuid().ToString();
		/// <summary>Logger for this class</summary>
		private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
		
		private PageInfo pageInfo;
		private Widget widget;
		private WidgetFactory widgetFactory;

		/// <summary>
		/// Initializes a new instance of the <see cref="WkHtmlWidgetRasterizer"/> class.
		/// </summary>
		/// <param name="widget">The widget.</param>
		/// <param name="pageInfo">The page info.</param>
		public WkHtmlWidgetRasterizer(Widget widget, PageInfo pageInfo)
		{
			this.widget = widget;
			this.widgetFactory = WidgetFactory.GetInstance(widget.Name);
			this.pageInfo = pageInfo;
		}

		/// <summary>
		/// Converts an HTML-text representation of a widget to a local bitmap file 
		/// </summary>
		/// <returns>The <see cref="System.Drawing.Bitmap"/> representing the widget</returns>
		public Bitmap Rasterize(double zoomFactor = 1)
		{
			// Package up the widget info to pass to wkHtmlToImage
			var widgetParcel = widget.GetWidgetParcel(false, null, true);
			// The parcel is written to a side file that the page loads through a synchronous
			// request, not embedded in the HTML.
			var parcelJson = Json.Serialize(widgetParcel, false, Json.Encoding.None);

			// Prepare file names
			string outputImagePath = Path.Combine(pageInfo.SetupData.TempPath, "widget-" + this.IMAGE_GUID + ".png");
			// The .html and .json files must sit in the same folder, because the page loads the
			// JSON file by a relative name.
			string outputHtmlPath = Path.Combine(pageInfo.SetupData.TempPath, "widget-" + this.IMAGE_GUID + ".html");
			string outputJsonPath = Path.Combine(pageInfo.SetupData.TempPath, "widget-" + this.IMAGE_GUID + ".json");

			// Prepare conversion process
			Process p = new Process();
			// wkhtmltoimage.exe is expected in a "wkhtmltoimage" subfolder of BinPath.
			var path = Path.Combine(pageInfo.SetupData.BinPath, "wkhtmltoimage");
			
			p.StartInfo.FileName = Path.Combine(path, "wkhtmltoimage.exe");   // path and filename of executable

			p.StartInfo.UseShellExecute = false;
			p.StartInfo.RedirectStandardInput = false;
			p.StartInfo.RedirectStandardOutput = true;
			p.StartInfo.RedirectStandardError = true;

			// write HTML text to disk
			File.WriteAllText(outputHtmlPath, ImageHtml, System.Text.Encoding.UTF8);
			File.WriteAllText(outputJsonPath, parcelJson, System.Text.Encoding.UTF8);

			// do the conversion
			try
			{
				// The page sets window.status to 'complete' from its render callback, which tells
				// the tool the page is ready to capture. Local file access lets the page load the
				// parcel file beside it (newer builds of the tool block it by default). The crop is
				// the widget size times the zoom, for example 400 x 1.5 = 600 pixels.
				p.StartInfo.Arguments = $"--enable-local-file-access --debug-javascript --stop-slow-scripts --window-status complete --zoom {zoomFactor} --crop-h {widget.Height * zoomFactor} --crop-w {widget.Width * zoomFactor} \"{outputHtmlPath}\" \"{outputImagePath}\"";
				if (logger.IsDebugEnabled)
				{
					logger.Debug(p.StartInfo.FileName + " " + p.StartInfo.Arguments);
				}
				p.Start();
				// Waits up to 30 seconds. The output streams are only read after exit, so a very
				// large output could fill the pipe before then.
				p.WaitForExit(30000);

				if (!p.HasExited)
				{
					logger.Error("Process Timed Out: '" + p.StartInfo.FileName + "' '" + p.StartInfo.Arguments + "'");
					p.Kill();
				}

				// A killed process may not have exited yet, and then it counts as a failure.
				var exitCode = -1;
				if (p.HasExited)
				{
					exitCode = p.ExitCode;
				}

				// On failure the temporary files are left in place.
				if (exitCode != 0)
				{
					logger.Error(string.Format("Error rendering widget to image:{0}{1} {2}{0}Program Message: {3}", Environment.NewLine, p.StartInfo.FileName, p.StartInfo.Arguments,
					p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd()));
					return null;
				}
			}
			catch (Exception e)
			{
				// A program that did not start has no output to read.
				string error = e is System.ComponentModel.Win32Exception ? "" : p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();

				logger.Error("Error running wkhtmltoimage to process image output. Message: " + e.Message);
				logger.Error("wkhtmltoimage stdout/stderr: " + error);
				return null;
			}
			// The page writes render errors to the console with the "LanvalinError" prefix, and
			// --debug-javascript passes them into this output.
			var outputMessages = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();

			// There can't be any error messages in the output, since we use those to pass things back to C#
			if (outputMessages.Contains("LanvalinError"))
			{
				logger.Error("Error rendering widget to image." + Environment.NewLine + "file: " + outputHtmlPath + Environment.NewLine + "wkhtmltoimage output: " + outputMessages);
				return null;

			}

			// read generated image bytes
			Bitmap bitmap = (Bitmap)Bitmap.FromStream(new MemoryStream(File.ReadAllBytes(outputImagePath)));
			// The files are deleted only on success. The bitmap was copied into memory first, so
			// the image file can be removed.
			File.Delete(outputHtmlPath);
			File.Delete(outputImagePath);
			File.Delete(outputJsonPath);

			return bitmap;
		}


		/// <summary>
		/// Writes the HTML text required to render the widget.
		/// </summary>
		/// <returns>A string representing the HTML text</returns>
		private string ImageHtml
		{
			get
			{
				var sb = new StringBuilder("<html><head>");

				var jsonFileName = "widget-" + this.IMAGE_GUID + ".json";
				//Get the common widget  code
				sb.AppendFormat(@"<script type='text/javascript'>{0}</script>", new StreamReader(WidgetFactory.CommonJavascriptSrc).ReadToEnd());
				// The remote scripts load in the order the factory lists them.
				foreach (string url in widgetFactory.RemoteJavascriptUrls)
				{
					var fullUrl = url;
					if (widget.JavascriptClassName == "wrGoogleMapClass")
					{
						// The Maps key is appended to the URL as is, so the factory's URL must end
						// with the key parameter name.
						fullUrl += pageInfo.SetupData.General.GoogleMapJSAPIKey;
					}
					else if (widget.JavascriptClassName == "wrGeoChartClass")
					{
						// This is added before each remote script of a geochart widget, so it is
						// repeated when there is more than one URL. The check inside it keeps an
						// existing Object.assign.
						sb.Append(@"
                            <script type='text/javascript'>
                                if (typeof Object.assign !== 'function') {
                                    // Must be writable: true, enumerable: false, configurable: true
                                    Object.defineProperty(Object, ""assign"", {
                                        value: function assign(target, varArgs) { // .length of function is 2
                                            'use strict';
                                            if (target === null || target === undefined)
                                                throw new TypeError('Cannot convert undefined or null to object');

                                            var to = Object(target);
                                            for (var index = 1; index < arguments.length; index++) {
                                                var nextSource = arguments[index];

                                                if (nextSource !== null && nextSource !== undefined) {
                                                    for (var nextKey in nextSource) {
                                                        // Avoid bugs when hasOwnProperty is shadowed
                                                        if (Object.prototype.hasOwnProperty.call(nextSource, nextKey))
                                                            to[nextKey] = nextSource[nextKey];
                                                    }
                                                }
                                            }
                                            return to;
                                        },
                                        writable: true,
                                        configurable: true
                                    });
                                }</script>");
					}
					// URLs are inserted without escaping, so a quote in a URL would break the tag.
					sb.AppendFormat(@"<script type='text/javascript' src='{0}'></script>", fullUrl);
				}

				//Get all the internal javascript for the current widget and place in the Widget script
				sb.AppendFormat(@"<script type='text/javascript'>{0}</script>", 
				           new StreamReader(WidgetFactory.GetJavascriptSrcFromResources(widgetFactory.InternalJavascriptFiles)).ReadToEnd());

				// {0}-{5} are the format arguments, so literal braces in the script are doubled.
				// The settings JSON goes inside a single-quoted attribute and is not escaped.
				sb.AppendFormat(@"
					<script type='text/javascript'>
						function loadJsonData(filename)
						{{
						  var xhr = new XMLHttpRequest();
						  xhr.open('GET', filename, false);
						  xhr.send(null);
						  return JSON.parse(xhr.responseText);
						}}

						function loadWidget()
						{{
							var languageDict = {3};

							wrQuaneVoContainer = document.body; // This needs to be initialized for Utilities
							Utilities = new UtilitiesClass(true);
							Utilities.Initialize(languageDict);

							var parcel = loadJsonData('{0}');
							var widgetDiv = wrWidgetFactoryClass.CreateWidgetDiv(parcel);
							widgetDiv.style.visibility = 'hidden';
							document.body.appendChild(widgetDiv);

							var widget = wrWidgetFactoryClass.CreateWidget('{1}');
							widget.Update(
								{{
									container: widgetDiv,
									widgetParcel: parcel,
									isDesigner: false,
									isExecution: true,
									isStaticExecution: true,
									onRenderCompleteFn: function (err) {{ if (err) console.log('LanvalinError: ' + err); removeDashes(widgetDiv); widgetDiv.style.visibility = 'visible'; window.status = 'complete'; }}
								}});
						}}

						function removeDashes(element)
						{{
							//Hacky fix to get around wkhtmltoimage not rendering stroke-dasharray with a value of '0'.
							//Remove all stroke-dasharray attributes from the path segments regardless of the value.
							var paths = element.getElementsByTagName('path');
							for(var i=0; i<paths.length; i++) {{
								if(paths[i].hasAttribute('stroke-dasharray') && paths[i].getAttribute('stroke-dasharray') == '0')
								{{
									paths[i].removeAttribute('stroke-dasharray');
								}}
							}}
						}}
	
						window.onload = loadWidget;
					</script>
					</head>
					<body style='margin:0; height:{4}px; width:{5}px'>
						<input type='hidden' id='wrSettings' value='{2}'>
					</body>
					</html>", jsonFileName, widget.JavascriptClassName, SandboxUtilitySettingsJson, SandboxLanguageDictJson, widget.Height, widget.Width);

				return sb.ToString();
			}
		}


		/// <summary>
		/// Builds one page that holds the scripts of every widget type, for reuse across many
		/// widgets. Each URL and script file is included only once.
		/// </summary>
		private string CreateImageHtml()
		{
			var sb = new StringBuilder("<html><head>");

			sb.AppendFormat(@"<script type='text/javascript'>{0}</script>", new StreamReader(WidgetFactory.CommonJavascriptSrc).ReadToEnd());
			List<string> remoteScriptUrls = new List<string>();
			List<string> internalScriptUrls = new List<string>();
			foreach (string name in WidgetFactory.WidgetNames)
			{
				WidgetFactory wf = WidgetFactory.GetInstance(name);
				foreach (string javascriptUrl in wf.RemoteJavascriptUrls)
				{
					var fullUrl = javascriptUrl;
					// Here the key is chosen by registry name, while ImageHtml chooses it by the
					// JavaScript class name.
					if (name == "GoogleMap")
					{
						fullUrl += pageInfo.SetupData.General.GoogleMapJSAPIKey;
					}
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

		/// <summary>
		/// Read by the page's Utilities from the hidden wrSettings input, so it is encoded for
		/// that attribute.
		/// </summary>
		private string SandboxUtilitySettingsJson
		{
			get
			{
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
				return Json.Serialize(pageInfo.LanguageDict.Dict, false, Json.Encoding.None);
			}
		}
	}
}
