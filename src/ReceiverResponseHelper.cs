/*
 * Fetches publisher responses from a remote resource and passes them to a subscriber.
 * ProcessResponses first downloads each remote file that matches the response search mask. It
 * unpacks the file into the publisher's local temp folder, deserializes it and deletes the remote
 * copy, then adds the results to the inherited responses list and saves state. Next it raises
 * OnAcceptResponse for each stored response and removes only those the handler reports as
 * completed. The rest stay in the saved state and are offered again on the next run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using log4net;

using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;
using System.IO;

namespace Brarovo.Integration.Publisher {
    public sealed class ReceiverResponseHelper : ResponseHelper {
        /// <summary>
        /// The parent worker supplies the temp folder and the processor type used when loading
        /// responses.
        /// </summary>
        public ReceiverResponseHelper(WorkerBase parent) : base(parent) { }

        /// <summary>
        /// Обработчик события приема одного ответа
        /// </summary>
        public event AcceptResponseDelegate OnAcceptResponse;

        /// <summary>
        /// Удалить протухшие ответы, которые не удалось загрузить вобработчик
        /// </summary>
        public static void ClearExpiredResponses() {
        }

        /// <summary>
        /// Создание PublisherResponse для файла и сохранение его на диск
        /// </summary>
        /// <param name="protocol"></param>
        /// <param name="fileInfo"></param>
        private PublisherResponse LoadResponseFromRemoteResource(ProtocolHelper protocol, FileInfo fileInfo) {
            // tempFile starts as a path built from the remote name and is replaced by the first
            // extracted file; the finally block deletes whichever path it holds at the end.
            string tempFile = Path.Combine(parentWorker.ParentPublisher.LocalTempFolderAbsolutePath, fileInfo.Name);
            try {

                string errorText;

                string localZipFilePath = tempFile + ".zip";

                // A leftover archive from an earlier run is removed so that the download writes
                // into a fresh file.
                if (File.Exists(localZipFilePath)) {
                    LOG.Warn("file already exists: " + localZipFilePath);
                    File.Delete(localZipFilePath);
                }

                if (!protocol.DownloadFile(fileInfo.Name, localZipFilePath, out errorText)) {
                    throw new BrarovoException(errorText);
                }

                LOG.Info("Downloaded to: " + parentWorker.ParentPublisher.LocalTempFolderAbsolutePath);


                // This changes the current directory of the whole process, not just of this call.
                Directory.SetCurrentDirectory(parentWorker.ParentPublisher.LocalTempFolderAbsolutePath);

                // Only the first extracted file is treated as the serialized response.
                tempFile = ZipHelper.ExtractZipFile(localZipFilePath, parentWorker.ParentPublisher.LocalTempFolderAbsolutePath, true)
                           .First();

                LOG.InfoFormat("Extract to tempFile: {0}, file exist: {1}", tempFile, File.Exists(tempFile));

                File.Delete(localZipFilePath);

                PublisherResponse response;
                if (!ObjectStateSaver.LoadObjectState(tempFile, out response)) {
                    throw new BrarovoException($"Cannot deserialize instance of PublisherReponse from {tempFile}");
                }

                // The remote file is deleted only after deserialization succeeds, so a file that
                // fails to load stays on the remote side and is tried again next time.
                if (!protocol.DeleteFile(fileInfo.Name, out errorText)) {
                    throw new BrarovoException($"Can not delete processed file: {errorText}");
                }

                return response;

            }
            catch (Exception e) {
                // Any failure in download, extraction, loading or deletion is logged and becomes
                // null, so one bad file does not stop the rest; a response that loaded but whose
                // remote delete failed is also dropped here.
                LOG.ErrorFormat("Can not load response '{0}': {1}", fileInfo.Name, e.Message);

                return null;
            }
            finally {
                LOG.InfoFormat("tempFile exist: {0}, {1}", File.Exists(tempFile), tempFile);

                if (File.Exists(tempFile)) {
                    LOG.Info("Delete tempFile");
                    File.Delete(tempFile);
                }

            }
        }

        /// <summary>
        /// Загрузить все ответы из удаленного источника
        /// </summary>
        public void LoadAllResponsesFromRemoteResource() {
            ProtocolHelper protocol = null;
            try {
                protocol = InitProtocol();
                // The mask combines RESPONSE_FILE_NAME with the worker's processor type, so only
                // this processor's responses are listed.
                string searchMask = UniqueFileNameHelper.GetSearchMask(RESPONSE_FILE_NAME, parentWorker.RelatedProcessorType);

                string error;
                List<FileInfo> list;
                if (!protocol.GetFileList(out list, searchMask, out error)) {
                    throw new BrarovoException(error);
                }
                if (list.Any()) {
                    LOG.Info("Responses files: " + string.Join(",", list.Select(i => i.ToString()).ToArray()));

                }
                List<PublisherResponse> newResponses = new List<PublisherResponse>();
                foreach (var fileInfo in list) {
                    //Загружаем ответы с моста
                    PublisherResponse response = LoadResponseFromRemoteResource(protocol, fileInfo);
                    if (response != null) {
                        newResponses.Add(response);
                    } else {
                        LOG.Error($"Failed load response from: {fileInfo}");
                    }
                }
                // State is saved only when at least one new response was added.
                if (newResponses.Count > 0) {
                    LOG.Info($"Add responces: {newResponses.Count}");
                    responses.AddRange(newResponses);
                    SaveState();
                }
            }
            finally {
                // The protocol is released even when initialisation, listing or loading throws.
                ReleaseProtocol(protocol);
            }
        }

        public void AcceptResponses() {
            List<PublisherResponse> removeResp = new List<PublisherResponse>();
            foreach (var response in responses) {
                LOG.Debug($"Accept response: {response}");
                // With no subscriber, actionCompleted stays true, so every response is removed.
                bool actionCompleted = true;
                if (OnAcceptResponse != null) {
                    try {
                        //Вытаскиваем все отказы из ответа
                        actionCompleted = OnAcceptResponse(this, response);
                    } catch (Exception e) {
                        // A handler that throws counts as not completed, so the response is kept
                        // for the next call.
                        LOG.Error($"Accept failed: {e.Message}");
                        actionCompleted = false;
                    }
                }
                //Только если есть гарантия что ответы обработбыли обработаны - удаляем их
                if (actionCompleted) {
                    removeResp.Add(response);
                }
            }
            // Removal happens after the loop because the list cannot be changed while it is being
            // enumerated.
            foreach (var publisherResponse in removeResp) {
                responses.Remove(publisherResponse);
            }
            if (removeResp.Count > 0) {
                SaveState();
            }
        }

        protected override void ProcessResponses() {
            // Downloading comes before acceptance, so new responses are handled in the same pass
            // as those kept from earlier runs.
            LoadAllResponsesFromRemoteResource();
            AcceptResponses();
        }
    }
}
