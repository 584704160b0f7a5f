using System;
using System.IO;
using System.Web;
using System.Text.RegularExpressions;

namespace QuaneVo.Api.Common {


	// PATH MAPPING
	// Actual path:           "E:\ReportData\tests\dx\basic_grid_4x4.dx"
	// (null) --> "E:\ReportData\"
	// "E:\ReportData\"   --> "E:\ReportData\" (no change)
	// "wr/ReportData/"   --> "E:\ReportData\" use MAP_PATH
	public class PathInfo {
		public const char pathDelimiter = '\\';
        public const bool isLinux = false;
        public const string linuxDistro = "Windows";
        public const double linuxVersion = 0;
        
		public static string RemoveCookielessSessionID(string inputPath) {
			return inputPath;
		}
		public static string MapPath(string path, bool throwException = false) {
			return MapPath("", path, throwException);
		}
		public static string MapPath(string basePath, string path, bool throwException = false) {
            // Cloud, URL and assembly locators are recognised by key=value markers and are
            // returned unmapped.
            if (IsAzurePathKind(path) || IsS3PathKind(path) || IsUrlPathKind(path) || IsAssemblyPathKind(path)) {
                return path;
            }
            if (basePath == null) {
				basePath = "";
			}

			string mappedPath = "";

			// if path is absolute, use it as is


			if (GetPathKind(path) == PathKindType.Abs) {
				mappedPath = path;
                if (Directory.Exists(mappedPath)) {
                    return AddEndChar(mappedPath, false);
                }
			}
			// path relative to basePath
			if (GetPathKind(basePath) == PathKindType.Abs) {
				mappedPath = AddEndChar(basePath, false) + path;
                if (Directory.Exists(mappedPath)) {
                    return AddEndChar(mappedPath, false);
                }
			}
			// basePath is virtual path: used with "WebRes.axd" & local computer
			// use application "virtual directory mapping" (i.e. HttpContext.Current.Server.MapPath())
			if (GetPathKind(basePath) == PathKindType.Virt) {
				mappedPath = AddEndChar(basePath, true) + path;
                try {
					mappedPath = ServerMapPath(mappedPath);
                    if (Directory.Exists(mappedPath)) {
                        return AddEndChar(mappedPath, false);
                    }
                } catch {
				}
			}

			// if path is relative & refers to virtual path: "WebRes.axd" & local computer
            if (GetPathKind(path) == PathKindType.Virt) {
                mappedPath = path;
                try {
					mappedPath = ServerMapPath(mappedPath);
					// Web server will throw exception if directory does not exist
                    // make sure directory actaully exists
                    if (Directory.Exists(mappedPath)) {
                        return AddEndChar(mappedPath, false);
                    }
                } catch {
				}
			}

			// Without throwException, a path that cannot be found still comes back with a
			// separator appended; it may be a guess that does not exist.
			if (!Directory.Exists(mappedPath) & throwException)
				throw new Exception($"Folder or Virtual Directory not found: path=[{path}], mappedPath=[{mappedPath}]");
			return AddEndChar(mappedPath, false);
		}
        public static PathKindType GetPathKind(string path) {
            if (path == null) {
                return PathKindType.None;
            }

            if (IsAzurePathKind(path)) {
                return PathKindType.Azure;
            }
            if (IsS3PathKind(path)) {
                return PathKindType.S3;
            }
            if (IsUrlPathKind(path)) {
                return PathKindType.Url;
            }
            if (IsAssemblyPathKind(path)) {
                return PathKindType.Assembly;
            }

            // First, determine if we have a relative path
            if (Uri.IsWellFormedUriString(path, UriKind.Relative)) {
                // Relative path, we can check if we are in a web application:
                try {
                    if (Directory.Exists(ServerMapPath(path))) {
                        return PathKindType.Virt;
                    }
                } catch {
                }
            }

            // We can only check to see if the path is absolute (just a string check) meaning:
            // On Linux:   /rootdir/...    or  /[dot][dot]/...
            // On Windows: C:  D:  etc..
            if (Path.IsPathRooted(path)) {
                return PathKindType.Abs;
            }

            // Lastly, we know that we are have an unknown string, 
            // return type None:
            return PathKindType.None;
        }

		public static string ServerMapPath(string path) {
            if (HttpContext.Current == null) {
                return null;
            }
			// Requests served from the wrajax child folder would otherwise map relative paths
			// beneath it, so they are re-rooted at "~/". Paths with a leading slash are left as
			// they are.
			bool isAjaxChild = HttpContext.Current.Server.MapPath(".").EndsWith("wrajax", StringComparison.OrdinalIgnoreCase);
			bool isValidPath = !Regex.IsMatch(path, @"^\s*?[\\/]");

			return HttpContext.Current.Server.MapPath(
				isAjaxChild & isValidPath ? "~/"+path : path).TrimEnd(new char[] { '\\', '/' });
		}
		public static string RemoveAjaxReference(string path) {
			return Regex.Replace(path, @"[\\|/]wrajax", "", RegexOptions.IgnoreCase);
		}
		/// <summary>
		/// The separator style already in the path is kept, e.g. "wr/Data" becomes "wr/Data/" and
		/// "E:\Data" becomes "E:\Data\".
		/// </summary>
		private static string AddEndChar(string path, bool isVirtualPath) {
			if (string.IsNullOrWhiteSpace(path) || path.EndsWith("/") || path.EndsWith(@"\")) return path;
			if (path.IndexOf("/") >= 0) {
				path += "/";
			} else if (path.IndexOf(@"\") >= 0) {
				path += @"\";
			} else {
				path += isVirtualPath ? "/" : @"\";
			}
			return path;
		}

        public static bool IsMappablePathKind(PathKindType pathKind) {
            return (pathKind == PathKindType.Abs || pathKind == PathKindType.Virt);
        }

        public static bool IsMappablePathKind(string path) {
            PathKindType pathKind = GetPathKind(path);
            return IsMappablePathKind(pathKind);
        }
        private static bool IsUrlPathKind(string path) {
            return (path != null && path.IndexOf("url=", StringComparison.OrdinalIgnoreCase) != -1);
        }
        private static bool IsAssemblyPathKind(string path) {
            return (path != null && path.IndexOf("assembly=", StringComparison.OrdinalIgnoreCase) != -1);
        }
        private static bool IsAzurePathKind(string path) {
            return (path != null && path.IndexOf("pathtype=azure", StringComparison.OrdinalIgnoreCase) != -1);
        }
        private static bool IsS3PathKind(string path) {
            return (path != null && path.IndexOf("pathtype=s3", StringComparison.OrdinalIgnoreCase) != -1);
        }
    }
}
