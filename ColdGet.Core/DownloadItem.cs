/*
 * Declares enumerations for download status, kind, scan and extraction results, and error
 * classification.
 */
namespace ColdGet.Core;

public enum DownloadStatus { Queued, Connecting, Downloading, Paused, Completed, Failed }
public enum DownloadKind { File, Hls }
/// <summary>
/// None is listed first here and in the next two enums, so it is the default value.
/// </summary>
public enum ScanResult { None, Clean, Threat, Failed }
public enum ExtractResult { None, Done, Password, Failed, NeedsTool }
public enum DownloadErrorKind { None, Network, Timeout, ServerError, NotFound, AccessDenied, HttpError }
