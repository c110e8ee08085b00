/*
 * Drives an upload session against a REST service. InitUploadSigned posts a signed XML request
 * with a client certificate found by subject in the personal store and returns an
 * InitUploadObject. PutBlob and FinishUpload both take that object, so they run after it: PutBlob
 * sends each encrypted file to the URL and headers it names, and FinishUpload confirms the session
 * by reference number and blob names. Status later fetches the outcome for a reference number.
 * Failures in those three calls are recorded through Status.ZapiszStatusDoXml and Log.UtworzLog
 * before a ConnectionException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

using Newtonsoft.Json;
using RestSharp;

using BeltaVo.Properties;
using XadesNetLib.Utils.Certificates;
using Newtonsoft.Json.Linq;
using System.IO;

namespace BeltaVo
{
    class ConnectionToRestService
    {
        public InitUploadObject InitUploadSigned(XmlDocument xml)
        {
            /* Wybranie właściwego certyfikatu */
            X509Store magazynCertyfikatow = new X509Store(StoreName.My, StoreLocation.CurrentUser); /* Przepisanie całej zawartości storu do zmiennej collectionCertificates */
            magazynCertyfikatow.Open(OpenFlags.ReadOnly);

            X509Certificate2Collection collectionCertificates = magazynCertyfikatow.Certificates;
            X509Certificate2 certificate = new X509Certificate2();

            // The first certificate whose subject contains the configured text wins, by
            // case-sensitive ordinal match; if none matches, the blank certificate created above
            // is the one attached.
            foreach (X509Certificate2 element in collectionCertificates)
            {
                if (element.Subject.Contains(Settings.Default.Certyfikat))
                {
                    certificate = element;
                    break;
                }
            }

            /* Wysłanie żądania do InitUpload */
            RestClient restClient = new RestClient(Settings.Default.InitUploadAddress);
            restClient.ClientCertificates = new X509CertificateCollection();
            restClient.ClientCertificates.Add(certificate);

            RestRequest restRequest = new RestRequest(Method.POST);
            restRequest.AddParameter("text/xml", xml.OuterXml, ParameterType.RequestBody);

            IRestResponse response = restClient.Execute(restRequest);
            string content = response.Content;

            if (response.StatusCode == HttpStatusCode.OK)
            {
                // Only 200 OK counts as success, and the body is then read as the JSON form of
                // InitUploadObject.
                return JsonConvert.DeserializeObject<InitUploadObject>(content);
            }
            else
            {
                // A null ErrorMessage means the server did answer, so its status and body are
                // kept; otherwise the request failed at transport level and only that error text
                // is kept.
                if (response.ErrorMessage == null)
                {
                    throw new CannotReadInitUploadObjectException(response.StatusCode, content);
                }
                throw new CannotReadInitUploadObjectException(response.ErrorMessage);
            }
        }
        public void PutBlob(InitUploadObject request, List<AES256> zip)
        {
            string fileName;
            // Files are sent one by one in the order the service listed them; the first failure
            // stops the loop and leaves later files unsent.
            foreach (var element in request.RequestToUploadFileList)
            {
                fileName = element.FileName;

                // Matching is by exact, case-sensitive file name; First below throws if no entry
                // in zip has that name and takes the first entry if several do.
                var selectedFile = zip.Where(z => z.fileName == element.FileName).Select(z => z.fileAES256);



                RestRequest restRequest = new RestRequest(Method.PUT);
                // The headers the service supplies for each file are copied unchanged onto the
                // request.
                foreach (var headerField in element.HeaderList)
                {
                    restRequest.AddHeader(headerField.Key, headerField.Value);
                }
                

                restRequest.AddParameter("application/octet-stream", selectedFile.First(), ParameterType.RequestBody);
                RestClient restClient = new RestClient(element.Url);

                IRestResponse response = restClient.Execute(restRequest);
                // The storage endpoint signals success with 201 Created; any other code, even 200,
                // counts as failure.
                if (response.StatusCode != HttpStatusCode.Created)
                {
                    Status status = new Status();
                    status.ZapiszStatusDoXml(fileName, response.StatusCode, request.ReferenceNumber, response.Content);

                    Log log = new Log();
                    log.UtworzLog(fileName, request.ReferenceNumber);

                    throw new ConnectionException();
                }
            }
        }
        public void FinishUpload(InitUploadObject request, string filePath)
        {
            FinishUploadObject requestToFinish = new FinishUploadObject(); /* Utworzenie obiektu na podstawie klasy do FinishUpload */
            requestToFinish.ReferenceNumber = request.ReferenceNumber; /* Przepisanie ReferenceNumber */

            // Blob names are copied in the init list's order; with default Newtonsoft settings the
            // body has the form {"ReferenceNumber":..., "AzureBlobNameList":[...]}.
            foreach (var element in request.RequestToUploadFileList) /* Przepisanie wszytkich BlobName */
            {
                requestToFinish.AzureBlobNameList.Add(element.BlobName);
            }

            string json = JsonConvert.SerializeObject(requestToFinish);

            /* Wybieranie właściwego certyfikatu */
            X509Certificate2Collection kolekcjaCertyfikatow = CertificatesHelper.GetCertificatesFrom(CertificateStore.MyStore);
            X509Certificate2 certyfikatWybrany = new X509Certificate2();


            // Same subject match in the personal store as for init.
            foreach (X509Certificate2 element in kolekcjaCertyfikatow)
            {
                if (element.Subject.Contains(Settings.Default.Certyfikat))
                {
                    certyfikatWybrany = element;
                    break;
                }
            }

            RestClient restClient = new RestClient(Settings.Default.FinishUploadAddress);
            restClient.ClientCertificates = new X509CertificateCollection();
            restClient.ClientCertificates.Add(certyfikatWybrany);

            RestRequest restRequest = new RestRequest(Method.POST);
            restRequest.AddParameter("application/json", json, ParameterType.RequestBody);

            IRestResponse response = restClient.Execute(restRequest);

            // Success here is 200 OK; filePath serves only to give the status entry and log line
            // the bare file name, so a path ending in folder/report.xml is recorded as report.xml.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                string nazwaPliku = Path.GetFileName(filePath);

                Status status = new Status();
                status.ZapiszStatusDoXml(nazwaPliku, response.StatusCode, request.ReferenceNumber, response.Content);

                Log log = new Log();
                log.UtworzLog(nazwaPliku, request.ReferenceNumber);

                throw new ConnectionException();
            }
        }
        public void Status(string referenceNumber, string fileName)
        {
            // The reference number is appended to the configured address with no separator, so the
            // setting must already end where the number belongs; this call attaches no client
            // certificate.
            RestClient restClient = new RestClient(Settings.Default.Status + referenceNumber);
            RestRequest restRequest = new RestRequest(Method.GET);

            IRestResponse response = restClient.Execute(restRequest);

            if (response.StatusCode != HttpStatusCode.OK) /* Wyjątek statut zapisu do XML */
            {
                Status status = new Status();
                status.ZapiszStatusDoXml(fileName, response.StatusCode, referenceNumber, response.Content);

                Log log = new Log();
                log.UtworzLog(fileName, referenceNumber);
                throw new ConnectionException();
            }

            // On success the JSON answer becomes a StatusRequest, which is written to the status
            // XML and followed by a log line carrying the reference number.
            var requestStatus = JsonConvert.DeserializeObject<StatusRequest>(response.Content);
            Status statusXML = new Status();
            statusXML.ZapiszStatusDoXml(requestStatus, fileName, referenceNumber);
            

            Log logStatus = new Log();
            logStatus.UtworzLog(fileName, referenceNumber);
        }
    }
}
