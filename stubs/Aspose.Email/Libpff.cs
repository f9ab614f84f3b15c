// Stand-in for Aspose.Email: the calls into Debian's libpff (libpff.h of libpff-dev) that read the PST.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
    /// <summary>
    /// Aspose.Email reads PST files in its own managed code; this stub instead calls the native
    /// libpff through P/Invoke, so it runs only where libpff.so.1 can be loaded.
    /// </summary>
    internal static class Libpff
    {
        private const string Lib = "libpff.so.1";
        internal const byte MatchAnyValueType = 0x01;
        internal const byte IgnoreNameToIdMap = 0x02;

        internal delegate int Count(IntPtr item, out int count, IntPtr error = default);
        internal delegate int Child(IntPtr item, int index, out IntPtr child, IntPtr error = default);

        [DllImport(Lib)] internal static extern int libpff_file_initialize(out IntPtr file, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_file_open(IntPtr file, string filename, int accessFlags, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_file_close(IntPtr file, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_file_free(ref IntPtr file, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_file_get_root_folder(IntPtr file, out IntPtr rootFolder, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_file_get_item_by_identifier(IntPtr file, uint identifier, out IntPtr item, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_item_free(ref IntPtr item, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_item_get_identifier(IntPtr item, out uint identifier, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_item_get_number_of_record_sets(IntPtr item, out int count, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_item_get_record_set_by_index(IntPtr item, int index, out IntPtr recordSet, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_record_set_free(ref IntPtr recordSet, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_record_set_get_entry_by_type(IntPtr recordSet, uint entryType, uint valueType, out IntPtr entry, byte flags, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_record_set_get_entry_by_utf8_name(IntPtr recordSet, byte[] name, nuint nameLength, uint valueType, out IntPtr entry, byte flags, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_record_entry_free(ref IntPtr entry, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_record_entry_get_value_type(IntPtr entry, out uint valueType, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_record_entry_get_data_size(IntPtr entry, out nuint size, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_record_entry_get_data(IntPtr entry, byte[] data, nuint size, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_folder_get_number_of_sub_folders(IntPtr folder, out int count, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_folder_get_sub_folder(IntPtr folder, int index, out IntPtr subFolder, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_folder_get_number_of_sub_messages(IntPtr folder, out int count, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_folder_get_sub_message(IntPtr folder, int index, out IntPtr message, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_message_get_recipients(IntPtr message, out IntPtr recipients, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_message_get_number_of_attachments(IntPtr message, out int count, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_message_get_attachment(IntPtr message, int index, out IntPtr attachment, IntPtr error = default);
        [DllImport(Lib)] internal static extern int libpff_attachment_get_data_size(IntPtr attachment, out ulong size, IntPtr error = default);
        [DllImport(Lib)] internal static extern nint libpff_attachment_data_read_buffer(IntPtr attachment, byte[] buffer, nuint size, IntPtr error = default);

        // The child items of an item, by their count and index.
        internal static IEnumerable<IntPtr> Children(IntPtr item, Count count, Child child)
        {
            count(item, out int number);
            for (int i = 0; i < number; i++)
            {
                IntPtr childItem = IntPtr.Zero; // libpff fills only a pointer that is not set yet
                if (child(item, i, out childItem) == 1)
                {
                    yield return childItem;
                }
            }
        }

        // The entry of the given type (or, with a name, the named property) in one record set of an item; null when there is none.
        internal static MapiProperty GetProperty(IntPtr item, uint entryType, uint valueType = 0, byte flags = MatchAnyValueType, int set = 0, string name = null)
        {
            IntPtr recordSet = IntPtr.Zero, entry = IntPtr.Zero;
            try
            {
                if (libpff_item_get_record_set_by_index(item, set, out recordSet) != 1)
                {
                    return null;
                }
                byte[] utf8Name = name == null ? null : Encoding.UTF8.GetBytes(name);
                int found = name == null
                    ? libpff_record_set_get_entry_by_type(recordSet, entryType, valueType, out entry, flags)
                    : libpff_record_set_get_entry_by_utf8_name(recordSet, utf8Name, (nuint)utf8Name.Length, valueType, out entry, flags);
                if (found != 1 || libpff_record_entry_get_value_type(entry, out uint type) != 1 || libpff_record_entry_get_data_size(entry, out nuint size) != 1)
                {
                    return null;
                }
                byte[] data = new byte[size];
                libpff_record_entry_get_data(entry, data, size);
                return new MapiProperty(type, data);
            }
            finally
            {
                libpff_record_entry_free(ref entry);
                libpff_record_set_free(ref recordSet);
            }
        }

        internal static string GetString(IntPtr item, uint entryType, int set = 0) => GetProperty(item, entryType, set: set)?.GetString();
    }
}
