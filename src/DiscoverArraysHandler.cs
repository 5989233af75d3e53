/*
 * Answers an array discovery command by listing each detected local array together with the peers
 * it reports, leaving out peers that are themselves local. PrepareHandler first connects to the
 * input arrays and then verifies connectivity, stopping at the first non-success code.
 * ProcessCommand fills the responseItems field from detectedLocalArrays, and WriteResponseDetails
 * serializes that field as Array elements. ResetHandler replaces the field with an empty list, so
 * results from one command do not carry over to the next.
 */
using PureStorage.FlashArray.Rest.Model;
using System.Collections.Generic;
using System.Xml;

namespace SelsaVio
{
    [SRMCommandHandler("discoverArrays", "Arrays", null, RequiredArrays.LocalOnly)]
    internal class DiscoverArraysHandler : SRMCommandHandlerBase
    {
        /// <summary>
        /// Holds the four array properties written to the response; id carries the array's SrmId.
        /// </summary>
        private class ArrayInfo
        {
            public readonly string id;
            public readonly string name;
            public readonly string model;
            public readonly string version;

            public ArrayInfo(string id, string name, string model, string version)
            {
                this.id = id;
                this.name = name;
                this.model = model;
                this.version = version;
            }
        }

        /// <summary>
        /// Pairs an array's details with the peers to report for it; QueryArrays prunes peerList
        /// after construction.
        /// </summary>
        private class ResponseItem
        {
            public readonly ArrayInfo arrayInfo;
            public readonly List<PeerInfo> peerList;

            public ResponseItem(ArrayInfo arrayInfo, List<PeerInfo> peerList)
            {
                this.arrayInfo = arrayInfo;
                this.peerList = peerList;
            }
        }

        /// <summary>
        /// QueryArrays builds this list and WriteResponseDetails reads it, so it must be filled
        /// before the response is written; ResetHandler replaces it.
        /// </summary>
        private List<ResponseItem> responseItems;

        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            using (command.MakeLogger())
            {
                var res = QueryArrays(command);
                if (res != CustomCode.Success)
                {
                    return res;
                }

                return CustomCode.Success;
            }
        }

        /// <summary>
        /// Runs the two steps in order and returns the first non-success code unchanged;
        /// connectivity is checked only after connecting succeeds.
        /// </summary>
        internal override CustomCode PrepareHandler(SRMCommand command)
        {
            using (command.MakeLogger())
            {
                var res = ConnectToInputArrays(command);
                if (res != CustomCode.Success)
                {
                    return res;
                }

                res = VerifyConnectivity(command);
                if (res != CustomCode.Success)
                {
                    return res;
                }

                return CustomCode.Success;
            }
        }

        /// <summary>
        /// Always returns Success; its result is left in responseItems.
        /// </summary>
        private CustomCode QueryArrays(SRMCommand command)
        {
            using (command.MakeLogger())
            {
                responseItems = new List<ResponseItem>();
                // Every local id is collected before any filtering, so the next pass can strip a
                // local peer under whichever local array it appears.
                var localArrayIds = new List<string>();

                foreach (LogicalArray array in detectedLocalArrays)
                {
                    var arrayInfo = new ArrayInfo(array.SrmId, array.Name, array.Model, array.Version);
                    localArrayIds.Add(arrayInfo.id);

                    responseItems.Add(new ResponseItem(arrayInfo, array.Peers));
                }

                // Remove local arrays from peer lists.
                foreach (var responseItem in responseItems)
                {
                    // Example: if local arrays A and B are detected, and A reports peers B and C
                    // while B reports only A, then A keeps C and B is left with none, so the next
                    // step drops B's item and only A is reported.
                    responseItem.peerList.RemoveAll(peer => localArrayIds.Contains(peer.id));
                }

                // Remove responses with empty peer lists.
                responseItems.RemoveAll(responseItem => responseItem.peerList.Count == 0);

                return CustomCode.Success;
            }
        }

        /// <summary>
        /// Writes one Array element per remaining item with its id, name, model and software
        /// version; peers go under PeerArrays, each with its id, and stretchedStorage is written as
        /// true only when syncrep is set and omitted otherwise.
        /// </summary>
        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
            using (command.MakeLogger())
            {
                foreach (var responseItem in responseItems)
                {
                    writer.WriteStartElement("Array");
                    writer.WriteAttributeString("id", responseItem.arrayInfo.id);
                    writer.WriteElementString("Name", responseItem.arrayInfo.name);

                    writer.WriteStartElement("Model");
                    writer.WriteElementString("Name", responseItem.arrayInfo.model);
                    writer.WriteElementString("Vendor", "Northwind Arrays");
                    writer.WriteEndElement();

                    writer.WriteStartElement("ReplicationSoftware");
                    writer.WriteElementString("Name", "Purity Operating Environment");
                    writer.WriteElementString("Version", responseItem.arrayInfo.version);
                    writer.WriteEndElement();

                    // QueryArrays already drops items with no peers, so this holds for every item
                    // it leaves.
                    if (responseItem.peerList.Count > 0)
                    {
                        writer.WriteStartElement("PeerArrays");

                        foreach (var peerInfo in responseItem.peerList)
                        {
                            writer.WriteStartElement("PeerArray");
                            writer.WriteAttributeString("id", peerInfo.id);

                            if (peerInfo.syncrep)
                            {
                                writer.WriteAttributeString("stretchedStorage", "true");
                            }

                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Joins name and serial: name fa01 with serial 123 gives fa01(123); a null part
        /// contributes empty text.
        /// </summary>
        internal static string GetArrayIDForSRM(string arrayName, string arraySerial)
        {
            return arrayName + "(" + arraySerial + ")";
        }

        /// <summary>
        /// Until QueryArrays runs again, WriteResponseDetails writes nothing.
        /// </summary>
        internal override void ResetHandler()
        {
            responseItems = new List<ResponseItem>();
        }
    }
}
