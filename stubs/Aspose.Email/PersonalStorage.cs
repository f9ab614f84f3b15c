// Stand-in for Aspose.Email's PST reading: PersonalStorage, FolderInfo and MessageInfo, handed on to libpff.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
    public class PersonalStorage : IDisposable
    {
        private IntPtr file;

        private PersonalStorage(IntPtr file)
        {
            this.file = file;
        }

        public static PersonalStorage FromFile(string path)
        {
            Libpff.libpff_file_initialize(out IntPtr file);
            // libpff opens the file read-only (access flag 1), and the stub has no way to add
            // folders or messages, which Aspose.Email's PersonalStorage supports.
            if (Libpff.libpff_file_open(file, path, 1) != 1)
            {
                Libpff.libpff_file_free(ref file);
                throw new IOException("Cannot open PST file " + path);
            }
            return new PersonalStorage(file);
        }

        public void Dispose()
        {
            Libpff.libpff_file_close(file);
            Libpff.libpff_file_free(ref file);
        }

        public FolderInfo RootFolder
        {
            get
            {
                Libpff.libpff_file_get_root_folder(file, out IntPtr rootFolder);
                return new FolderInfo(rootFolder);
            }
        }

        public MapiMessage ExtractMessage(MessageInfo messageInfo)
        {
            return WithItem(messageInfo.EntryId, item => new MapiMessage(item));
        }

        public MapiProperty ExtractProperty(byte[] entryId, long tag)
        {
            return WithItem(entryId, item => Libpff.GetProperty(item, (uint)(tag >> 16), (uint)(tag & 0xFFFF), Libpff.IgnoreNameToIdMap));
        }

        private T WithItem<T>(byte[] entryId, Func<IntPtr, T> read)
        {
            uint identifier = BitConverter.ToUInt32(entryId, 0);
            if (Libpff.libpff_file_get_item_by_identifier(file, identifier, out IntPtr item) != 1)
            {
                throw new ArgumentException("No item with entry id " + identifier + " in the PST file");
            }
            try
            {
                return read(item);
            }
            finally
            {
                Libpff.libpff_item_free(ref item);
            }
        }
    }

    public class FolderInfo
    {
        private readonly IntPtr folder;

        internal FolderInfo(IntPtr folder)
        {
            this.folder = folder;
        }

        public string DisplayName => Libpff.GetString(folder, 0x3001);

        public string ContainerClass => Libpff.GetString(folder, 0x3613) ?? "";

        public bool HasSubFolders => Libpff.libpff_folder_get_number_of_sub_folders(folder, out int count) == 1 && count > 0;

        public List<FolderInfo> GetSubFolders()
        {
            return Libpff.Children(folder, Libpff.libpff_folder_get_number_of_sub_folders, Libpff.libpff_folder_get_sub_folder)
                .Select(subFolder => new FolderInfo(subFolder)).ToList();
        }

        public List<MessageInfo> GetContents()
        {
            return Libpff.Children(folder, Libpff.libpff_folder_get_number_of_sub_messages, Libpff.libpff_folder_get_sub_message)
                .Select(message => new MessageInfo(message)).ToList();
        }
    }

    public class MessageInfo
    {
        internal MessageInfo(IntPtr message)
        {
            Libpff.libpff_item_get_identifier(message, out uint identifier);
            // EntryId here is only the libpff identifier as four bytes in machine byte order,
            // which WithItem reads back, whereas Aspose.Email gives the message's full MAPI entry
            // id.
            EntryId = BitConverter.GetBytes(identifier);
            Subject = Libpff.GetString(message, 0x0037);
            MessageClass = Libpff.GetString(message, 0x001A);
            Libpff.libpff_item_free(ref message);
        }

        public byte[] EntryId { get; }

        public string Subject { get; }

        public string MessageClass { get; }
    }
}
