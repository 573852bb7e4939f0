using System;

namespace IBM.Fenmeto.DirectUpdate
{
    /// <summary>
    /// Defines an interface to receive direct update events from the
    /// Fenmeto Server. To register your direct update listener, use
    /// the method "registerDirectUpdateListener" defined in WLClient.
    /// 
    /// A direct update event is a way for the server to notify the
    /// application that a new update is available, it also can
    /// force the application to update in case the update is mandatory.
    /// </summary>
    public interface WLDirectUpdateListener
    {
        /// <summary>
        /// Called when the download progress indication for direct update
        /// is changed.
        /// </summary>
        /// <param name="status">The direct update status.</param>
        /// <param name="totalSize">Total file size to download.</param>
        /// <param name="completedSize">File size that was downloaded till the method is called.</param>
        void onProgress(WLDirectUpdateStatus status, long totalSize, long completedSize);


        /// <summary>
        /// Called when a download is finished or an error occured.
        /// </summary>
        /// <param name="status">The direct update status.</param>
        void onFinish(WLDirectUpdateStatus status);

        /// <summary>
        /// Called when the download is starting.
        /// </summary>
        /// <param name="totalSize">Total file size to download.</param>
        void onStart(long totalSize);
    }

    /// <summary>
    /// Defines an interface to receive direct update events from the
    /// Fenmeto Server. To register your direct update listener, use
    /// the method "registerDirectUpdateListener" defined in WLClient.
    /// 
    /// A direct update event is a way for the server to notify the
    /// application that a new update is available, it also can
    /// force the application to update in case the update is mandatory.
    /// </summary>
    public interface WLDirectUpdatePluginListener
    {
        /// <summary>
        /// Called when the download progress indication for direct update
        /// is changed.
        /// </summary>
        /// <param name="callbackid">direct update registration ID.</param>
        /// <param name="status">The direct update status.</param>
        /// <param name="totalSize">Total file size to download.</param>
        /// <param name="completedSize">File size that was downloaded till the method is called.</param>
        void onProgress(String callbackid, WLDirectUpdateStatus status, long totalSize, long completedSize);


        /// <summary>
        /// Called when a download is finished or an error occured.
        /// </summary>
        /// <param name="callbackid">direct update registration ID.</param>
        /// <param name="status">The direct update status.</param>
        void onFinish(String callbackid, WLDirectUpdateStatus status);

        /// <summary>
        /// Called when the download is starting.
        /// </summary>
        /// <param name="callbackid">direct update registration ID.</param>
        /// <param name="totalSize">Total file size to download.</param>
        void onStart(String callbackid, long totalsize);
    }

    /// <summary>
    /// Represents the status of direct update.
    /// </summary>
    public enum WLDirectUpdateStatus
    {
        /// <summary>
        /// Download in progress.
        /// </summary>
        DOWNLOAD_IN_PROGRESS,

        /// <summary>
        /// Unzip in progress.
        /// </summary>
        UNZIP_IN_PROGRESS,

        /// <summary>
        /// Direct update succeeded.
        /// </summary>
        SUCCESS,

        /// <summary>
        /// Direct update cancelled.
        /// </summary>
        CANCELLED,

        /// <summary>
        /// Failed due to network problems.
        /// </summary>
        FAILURE_NETWORK_PROBLEM,

        /// <summary>
        /// Failed at download progress.
        /// </summary>
        FAILURE_DOWNLOADING,

        /// <summary>
        /// Failed because there is not enough free space.
        /// </summary>
        FAILURE_NOT_ENOUGH_SPACE,

        /// <summary>
        /// Failed due to unzipping problem.
        /// </summary>
        FAILURE_UNZIPPING,

        /// <summary>
        /// Another direct update is already in progress.
        /// </summary>
        FAILURE_ALREADY_IN_PROGRESS,

        /// <summary>
        /// An unknown failure has occured.
        /// </summary>
        FAILURE_UNKNOWN,

        /// <summary>
        /// A checksum mismatch has been detected and the app entered an unusable state.
        /// </summary>
        FAILURE_INTEGRITY,
    };
}
