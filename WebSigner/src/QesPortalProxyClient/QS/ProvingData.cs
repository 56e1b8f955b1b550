/*
 * Holds one hash record (a document id, a hash algorithm OID and a hash value) and reads every
 * such record from a response element. Two records are equal when all three strings match
 * ordinally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using WebSignerResources;

namespace WebSigner.QesPortalProxyClient.QS
{
    public class ProvingData : IEquatable<ProvingData>
    {
        public String DocId { get; set; }
        public String HashOid { get; set; }
        public String HashValue { get; set; }

        public bool Equals(ProvingData other)
        {
            if (other == null)
            {
                return false;
            }

            if (this.DocId == other.DocId && this.HashOid == other.HashOid && this.HashValue == other.HashValue)
            {
                return true;
            }

            return false;
        }

        public static ProvingData[] Deserialize(XElement parentElement, String xpathToProvingDataNode)
        {
            // Every child named ProvingData inside each element with the given name becomes a
            // record. A missing DocId, HashOid or HashValue child becomes null through the string
            // cast rather than failing.
            IEnumerable<ProvingData> provingDataQuery =
                parentElement.Elements(xpathToProvingDataNode)
                .SelectMany(query => query.Elements("ProvingData"),
                    (query, pdQuery) => new ProvingData
                    {
                        DocId = (string)pdQuery.Element("DocId"),
                        HashOid = (string)pdQuery.Element("HashOid"),
                        HashValue = (string)pdQuery.Element("HashValue"),
                    });

            // The query is lazy, so counting here and ToArray below each enumerate it and build
            // fresh objects.
            int count = provingDataQuery.Count();
            if (provingDataQuery == null || count < 1)
            {
                throw new Exceptions.WebSignerException(string.Format(LocalizationResources.ErrorXmlNodeMissingOrInvalid, "ProvingData"));
            }

            return provingDataQuery.ToArray();
        }
    }
}
