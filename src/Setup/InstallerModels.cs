/*
 * Plain data holders for an import: a manifest that pairs the path and byte size of each imported
 * file with fixed identity defaults, and a journal that records the source, target and backup of
 * each file move together with a stage name and a committed flag.
 */
using System.Collections.Generic;

namespace Outrun.Setup
{
    internal sealed class ImportedFile {
        public string path;
        public long bytes;
    }

    internal sealed class ImportManifest {
        public int assetPatchVersion;
        /// <summary>
        /// Every new manifest starts with these defaults; only assetPatchVersion starts at zero.
        /// </summary>
        public int schema = 1;
        public string titleId = "58410968";
        public string revision = "0.0.1.5";
        public string runtimePatchVersion = "20261013-native-mouse";
        public string xexSha256 = "1E97C08AF72DD19F674A03DA1B7DC15C8825EC2283F985D71DCC92B97B6775F0";
        public List<ImportedFile> files = new List<ImportedFile>();
    }

    internal sealed class ImportMove {
        public string source;
        public string target;
        public string backup;
        public bool existed;
    }

    internal sealed class ImportJournal {
        public string stage;
        public bool committed;
        public List<ImportMove> moves = new List<ImportMove>();
    }
}
