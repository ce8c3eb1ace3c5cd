/*
 * Describes one available update, read from an XML node: the version it applies to, the target
 * version, the operating system, optional languages, the URLs for rules, descriptions and
 * billboards, and a patch file split into numbered chunks. CreateFromXml fills every field from
 * the node, while the Rules and Billboards lists start empty and are not filled here. Match
 * decides whether the record applies to a given build, OS and language. GetChunkFilename and
 * GetChunkUrl build per-chunk names and download locations, and CheckAndLogSizingErrors checks the
 * declared sizes against each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml;
using appupdatercore.utility;


namespace appupdatercore.models
{
    public class BuildUpdateRecord
    {
        #region Public Properties

        public string Signature
        {
            get; private set;
        }
        public string CurrentVersion
        {
            get; private set;
        }
        public string UpdateTo
        {
            get; private set;
        }
        public string OperatingSystem
        {
            get; private set;
        }

        public string[] Languages { get; private set; }

        public string RulesUrl
        {
            get; private set;
        }

        public string DescriptionUrlBase
        {
            get; private set;
        }
        public string DescriptionFilename
        {
            get; private set;
        }

        public string BillboardsUrl
        {
            get; private set;
        }

        public long FileSize
        {
            get; private set;
        }

        public string PatchFilename
        {
            get; private set;
        }

        public string PatchFilenameWithoutExtension
        {
            get; private set;
        }


        public int ChunkSize
        {
            get; private set;
        }
        public string ChunksUrl
        {
            get; private set;
        }
        /// <summary>
        /// One entry per declared chunk, indexed by suffix number. The array length comes from
        /// total_file_chunks, not from how many chunk nodes exist.
        /// </summary>
        public FileChunk[] Chunks
        {
            get; private set;
        }

        public List<BuildUpdateRule> Rules
        {
            get; private set;
        }
        public List<Billboard> Billboards
        {
            get; private set;
        }
        /// <summary>
        /// A separate object created for each record, so that code using Billboards can lock on it.
        /// </summary>
        public object BillboardSyncRoot
        {
            get; private set;
        }

        /// <summary>
        /// Starts false and is the only property with a public setter, so callers set it once the
        /// update is ready.
        /// </summary>
        public bool ReadyToInstall
        {
            get; set;
        }

        #endregion
        private BuildUpdateRecord()
        {
            Rules = new List<BuildUpdateRule>();
            Billboards = new List<Billboard>();
            BillboardSyncRoot = new object();
            ReadyToInstall = false;
        }
        /// <summary>
        /// Builds a record from its XML node. Missing text and numeric children fall back to the
        /// utility defaults, and numeric values fall back to 0.
        /// </summary>
        public static BuildUpdateRecord CreateFromXml(XmlNode node, XmlNamespaceManager ns)
        {
            var info = new BuildUpdateRecord();
     
            info.Signature = node.Attributes?["hash"]?.Value ?? "";
            info.CurrentVersion = XmlUtility.GetXmlChildNodeText(node, "cur_version", ns);
            info.UpdateTo = XmlUtility.GetXmlChildNodeText(node, "update_to", ns);
            info.OperatingSystem = XmlUtility.GetXmlChildNodeText(node, "OS", ns);
            info.RulesUrl = XmlUtility.GetXmlChildNodeText(node, "url_to_rules", ns);

            info.DescriptionUrlBase  = XmlUtility.GetXmlChildNodeText(node, "url_to_description", ns);
            info.DescriptionFilename = XmlUtility.GetXmlChildNodeText(node, "file_name_for_description", ns);
            info.BillboardsUrl       = XmlUtility.GetXmlChildNodeText(node, "url_to_billboards", ns);

            info.FileSize = XmlUtility.GetXmlChildNodeInt64(node, "file_size", ns, 0);

            info.ChunksUrl = XmlUtility.GetXmlChildNodeText(node, "file_chunk/chunk_file_url", ns);
            info.PatchFilename = XmlUtility.GetXmlChildNodeText(node, "file_chunk/chunk_file_name", ns);

            // calculate these outside as they use info.PatchFilename
            int fileExtensionLength = XmlUtility.GetXmlChildNodeInt32(node, "file_chunk/file_suffix_length", ns, 0);
            // Removes the suffix and any dots left before it. For example, "patch.exe" with a
            // suffix length of 3 gives "patch." and then "patch". If the name is no longer than
            // the suffix length, it is kept unchanged.
            info.PatchFilenameWithoutExtension = (info.PatchFilename.Length > fileExtensionLength)
                ? info.PatchFilename.Substring(0, info.PatchFilename.Length - fileExtensionLength).TrimEnd('.')
                : info.PatchFilename;
            info.ChunkSize = XmlUtility.GetXmlChildNodeInt32(node, "file_chunk/chunk_size_in_bytes", ns, 0);

            // get all of the chunk hash nodes
            int chunkCount = XmlUtility.GetXmlChildNodeInt32(node, "file_chunk/total_file_chunks", ns, 0);
            info.Chunks = new FileChunk[chunkCount];

            // When a match node is present, its OS value replaces the one read above, even if that
            // child is absent. Languages stay null unless match version 1 or higher supplies a
            // non-empty list.
            var matchNode = node.SelectSingleNode("match");
            if (matchNode != null)
            {
                info.OperatingSystem = XmlUtility.GetXmlChildNodeText(matchNode, "OS", ns);
                // The match/version attribute supports rollout control for record selection
                // version 0: The Match node may exist, but be ignored (this is the condition we enter by NOT REQUESTING IT at the beginning of this IF block)
                // version 1: The old properties of the Build object match, but the Languages property are ALSO considered
                var requestedVersion = XmlUtility.GetXmlAttributeInt32(matchNode, "version", 0);
                if (requestedVersion >= 1)
                {
                    // Perform language check... (similar to old "OS" checking)
                    string languages = XmlUtility.GetXmlChildNodeText(matchNode, "languages", ns);
                    if(! string.IsNullOrEmpty(languages))
                    {
                        // Stored lower-cased so that Match can compare them with a lower-cased
                        // language spec; empty entries such as the one in "en,,de" are dropped.
                        info.Languages = languages.ToLowerInvariant().Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    }
                }
            } 


            for (int chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
            {
                // Chunks are looked up by a three-digit suffix attribute, for example '007' for
                // index 7, the same padding GetChunkFilename uses.
                string chunkNodePath = "file_chunk/chunks/Chunk_Info[@suffix_number='" + chunkIndex.ToString("000") + "']";
                var chunkNode = node.SelectSingleNode(chunkNodePath, ns);

                // A chunk node that is missing still yields an entry, with an empty hash.
                info.Chunks[chunkIndex]= FileChunk.Create(
                                chunkNode?.Attributes?["hash"]?.Value ?? "",
                             XmlUtility.GetXmlAttributeInt64(chunkNode,"chunk_size_in_bytes",0)
                            );
            }
            return info;
        }


        /// <summary>
        /// A fixed record with one chunk and no languages, so Match ignores language for it.
        /// </summary>
        internal static BuildUpdateRecord CreateDebug()
        {
            var info = new BuildUpdateRecord();

            info.Signature = "debug";
            info.CurrentVersion = "Y.Y.Y.Y";
            info.UpdateTo = "X.X.X.X";
            info.OperatingSystem = "Windows 7";
      
            // set required attributes
            info.FileSize = 100000;

            info.ChunksUrl = "";

            info.PatchFilename = "debug-patch.exe";
            info.PatchFilenameWithoutExtension = "debug-patch";

            info.Chunks = new[]
                          {
                              FileChunk.Create ("debug", 0)
                          };

            return info;
        }

        #region URL Properties
        /// <summary>
        /// For example, "patch.exe" and index 7 give "patch.exe.007".
        /// </summary>
        public string GetChunkFilename(int chunkIndex)
        {
            return this.PatchFilename + "." + chunkIndex.ToString("000");
        }
        /// <summary>
        /// ChunksUrl is joined directly with no separator added, so it must already end with one.
        /// </summary>
        public string GetChunkUrl(int chunkIndex)
        {
            return this.ChunksUrl + GetChunkFilename(chunkIndex);
        }

        #endregion

        /// <summary>
        /// Only logs and leaves the record unchanged. For example, FileSize 250000 and ChunkSize
        /// 100000 give 2.5, rounded up to 3 expected chunks. The chunk sizes must also add up
        /// exactly to FileSize.
        /// </summary>
        public void CheckAndLogSizingErrors()
        {
            float chunkSizeDivision = (float) FileSize/ChunkSize;
            var expectedChunks = (int)Math.Ceiling(chunkSizeDivision);
            if (Chunks.Length != expectedChunks)
            {
                Logger.Instance.Error("FileSize(" + FileSize + ") / ChunkSize(" + ChunkSize + ") = " + expectedChunks + " (" + chunkSizeDivision + ") and does not match ChunkCount(" + Chunks.Length + ") for UpdateRecord " + this);
            }

            long actualSizeSum = Chunks.Sum(fileChunk => fileChunk.Size);
         
            if (actualSizeSum != FileSize)
            {
                Logger.Instance.Error("FileSize(" + FileSize + ") does not match chunk explicit size sum(" + actualSizeSum + ") for UpdateRecord " + this);
            }

        }
        public override string ToString()
        {
            return "{" + CurrentVersion + ", " + OperatingSystem + "}";
        }

        public void SortRules()
        {
            // Sorts ascending by Order. List.Sort is not stable, so rules with equal Order may end
            // up in any relative order.
            Rules.Sort((a,b) => a.Order-b.Order );

        }

        /// <summary>
        /// The version is compared without regard to case, but the OS must match exactly. With no
        /// language list, any language is accepted; otherwise langSpec, or "en" when it is null,
        /// must equal one of the lower-cased entries.
        /// </summary>
        public bool Match(BuildIdentifier build, string osIdentifier, string langSpec)
        {
            // version doesn't match - not a match
            if (CurrentVersion.ToLowerInvariant() != build.ID.ToLowerInvariant())
            {
                return false;
            }

            // OS doesn' match - not a match
            if (OperatingSystem != osIdentifier)
            {
                return false;
            }

            // No language items to match.
            if (this.Languages == null)
            {
                return true;
            }

            langSpec = (langSpec ?? BuildUpdateRecord.DEFAULT_LANGUAGE).ToLowerInvariant();
            if( Array.Find(this.Languages, lang => lang == langSpec) == null)
            {
                // No language match - not a match
                return false;
            }

            // Languages matched
            return true;
        }


        private const string DEFAULT_LANGUAGE = "en";
    }
}
