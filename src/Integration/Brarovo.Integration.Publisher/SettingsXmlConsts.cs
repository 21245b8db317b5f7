/*
 * Collects the XML element and attribute names for the publisher settings, grouped by the section
 * they belong to, plus a helper that builds the error text for an unsupported value. The Load and
 * Save methods of RemoteResourceSettings, RemotingSettings, UploaderSettings and
 * UploaderPrepareWorkerSettings spell these names as string literals instead of using the
 * constants. Editing a value here therefore does not change what those methods read or write.
 */
namespace Brarovo.Integration.Publisher
{
    static public class SettingsXmlConsts
    {
public const string publisherRootNode = "publisherSettings";

public const string publisherID = "publisherID";

public const string publisherOrganizationIDs = "organizationIDs";

public const string publisherOrganizationID = "organizationID";

public const string publisherTempFolder = "tempFolder";

public const string publisherCentalOffice = "centralOffice";

public const string publisherCommonDatFiles = "commonDatFiles";

public const string publisherRemotingSettings = "remotingSettings";

public const string publisherRemoteResource = "remoteResource";

public const string publisherOperationSettings = "operationSettings";

public const string publisherMode = "mode";

public const string publisherModeType = "modeType";

/// <summary>
/// These are the two values for the modeType attribute.
/// </summary>
public const string publisherModeTypeDownloader = "downloader";

public const string publisherModeTypeUploader = "uploader";

public const string publisherUseDuplexConnection = "useDuplexConnection";

public const string publisherDuplexSyncIntervalInMin = "duplexSyncIntervalInMin";

public const string publisherUseUniqueFileNames = "useUniqueFileNames";

public const string publisherOverridedRelatedProcessorType = "overridedRelatedProcessorType";

public const string publisherWorkerSettings = "workerSettings";


public const string uploaderPrepareWorker = "uploaderPrepareWorker";

public const string uploaderAssembly = "uploaderAssembly";

public const string uploaderType = "uploaderType";

public const string uploaderUniqueFilesExpiredTimeInDay = "uniqueFilesExpiredTimeInDay";


public const string downloaderSettingsLocalDir = "localDir";

public const string downloaderDataProcesorRootNode = "downloaderDataProcessor";

public const string downloaderProcessorAssembly = "downloaderProcessorAssembly";

public const string downloaderProcessorType = "downloaderProcessorType";


public const string exportIntervalMeasureType = "measureType";

public const string exportIntervalValue = "value";

/// <summary>
/// The channelType value "ipc" is the only one RemotingSettings.Load accepts.
/// </summary>
public const string remotingSettingsChannelType = "channelType";

public const string remotingSettingsChannelTypeIPC = "ipc";

public const string ipcSettingsRootNode = "ipcSettings";

public const string ipcSettingsObjectName = "objectName";

public const string cyclicOperationStartTime = "startTime";

public const string cyclicOperationInterval = "intervalInMin";

/// <summary>
/// Several constants share a value, such as cyclicOperationAttemptDelay and
/// remoteResourceAttemptDelay, or proxyAddress and remoteResourceAddress, because the same
/// attribute name is used in more than one section.
/// </summary>
public const string cyclicOperationAttemptDelay = "attemptDelayInMs";

public const string cyclicOperationAttemptCount = "attemptCount";

/// <summary>
/// Simple access settings use the login and password attributes, the same names that proxyLogin and
/// proxyPassword hold.
/// </summary>
public const string accessSimpleLogin = "login";

public const string accessSimplePassword = "password";


/// <summary>
/// RemoteResourceSettings maps these three resourceType values to FTP, HTTP and LocalFileSystem,
/// and it compares them exactly and case-sensitively.
/// </summary>
public const string remoteResourceType = "resourceType";

public const string remoteResourceTypeFTP = "ftp";

public const string remoteResourceTypeHTTP = "http";

public const string remoteResourceTypeLocalFS = "localfs";

public const string remoteResourceAddress = "address";

public const string remoteResourceConnectTimeout = "connectTimeoutInMs";

public const string remoteResourceReadTimeout = "readTimeoutInMs";

public const string remoteResourceWriteTimeout = "writeTimeoutInMs";

public const string remoteResourceAttemptDelay = "attemptDelayInMs";

public const string remoteResourceAttemptCount = "attemptCount";

public const string remoteResourceAccessSettings = "accessSettings";

public const string remoteResourceProxySettings = "proxySettings";

public const string remoteResourceEntityManager = "entityManager";

public const string proxyAddress = "address";

public const string proxyPort = "port";

public const string proxyLogin = "login";

public const string proxyPassword = "password";


public const string timeIntervalMeasureType = "measureType";

public const string timeIntervalMeasureTypeSec = "sec";

public const string timeIntervalMeasureTypeMin = "min";

public const string timeIntervalMeasureTypeHour = "hour";

public const string timeIntervalMeasureTypeDay = "day";

public const string timeIntervalMeasureTypeMonth = "month";

public const string timeIntervalMeasureTypeYear = "year";

public const string timeIntervalValue = "value";



public const string INVALID_ARGUMENT_TEMPLATE = "Unsupported value for node '{0}: {1}'";


public const string DATE_TIME_FORMAT = "DD.MM.YYYY hh:mm:ss";


/// <summary>
/// Fills the template in order, so ("channelType", "tcp") gives "Unsupported value for node
/// 'channelType: tcp'"; a null value formats as empty text.
/// </summary>
public static string GetInvalidArgumentText(string nodeName, string nodeValue)
{
return string.Format(INVALID_ARGUMENT_TEMPLATE, nodeName, nodeValue);
}


    }
}
