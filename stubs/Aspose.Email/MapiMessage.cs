// Stand-in for Aspose.Email's MAPI types: a message read with libpff and saved as EML with MimeKit.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Aspose.Email.Storage.Pst;
using MimeKit;

namespace Aspose.Email.Mapi
{
    public static class MapiPropertyTag
    {
        public const long PR_IMPORTANCE = 0x00170003;
        public const long PR_MESSAGE_SIZE = 0x0E080003;
        public const long PR_INTERNET_MESSAGE_ID_W = 0x1035001F;
        public const long PR_LAST_VERB_EXECUTED = 0x10810003;
    }

    [Flags]
    public enum MapiMessageFlags
    {
        MSGFLAG_READ = 0x1,
        MSGFLAG_UNSENT = 0x8,
        MSGFLAG_HASATTACH = 0x10,
        MSGFLAG_FROMME = 0x20
    }

    public class SaveOptions
    {
        public static SaveOptions DefaultEml { get; } = new SaveOptions();
    }

    public class MapiProperty
    {
        private readonly uint valueType;

        internal MapiProperty(uint valueType, byte[] data)
        {
            this.valueType = valueType;
            Data = data;
        }

        internal byte[] Data { get; }

        internal int Int32 => BitConverter.ToInt32(Data, 0);

        public string GetString()
        {
            return (valueType == 0x001F ? Encoding.Unicode : Encoding.UTF8).GetString(Data).TrimEnd('\0');
        }

        public override string ToString()
        {
            return valueType == 0x0003 ? Int32.ToString() : GetString();
        }
    }

    public class MapiMessage
    {
        private readonly MimeMessage message = new MimeMessage();

        internal MapiMessage(IntPtr item)
        {
            Flags = (MapiMessageFlags)(Libpff.GetProperty(item, 0x0E07)?.Int32 ?? 0);
            string internetMessageId = Libpff.GetString(item, 0x1035);
            Categories = ReadMultiValueStrings(Libpff.GetProperty(item, 0, 0x101F, 0, name: "Keywords"));

            message.From.Add(new MailboxAddress(Libpff.GetString(item, 0x0C1A), Libpff.GetString(item, 0x0C1F) ?? ""));
            message.Subject = Libpff.GetString(item, 0x0037) ?? "";
            MapiProperty submitTime = Libpff.GetProperty(item, 0x0039);
            if (submitTime != null)
            {
                message.Date = DateTime.FromFileTimeUtc(BitConverter.ToInt64(submitTime.Data, 0));
            }
            if (Libpff.libpff_message_get_recipients(item, out IntPtr recipients) == 1)
            {
                Libpff.libpff_item_get_number_of_record_sets(recipients, out int count);
                for (int i = 0; i < count; i++)
                {
                    int type = Libpff.GetProperty(recipients, 0x0C15, set: i)?.Int32 ?? 1;
                    var address = new MailboxAddress(Libpff.GetString(recipients, 0x3001, i), Libpff.GetString(recipients, 0x39FE, i) ?? Libpff.GetString(recipients, 0x3003, i) ?? "");
                    (type == 2 ? message.Cc : type == 3 ? message.Bcc : message.To).Add(address);
                }
                Libpff.libpff_item_free(ref recipients);
            }

            var body = new BodyBuilder { TextBody = Libpff.GetString(item, 0x1000), HtmlBody = Libpff.GetString(item, 0x1013) };
            foreach (IntPtr attachment in Libpff.Children(item, Libpff.libpff_message_get_number_of_attachments, Libpff.libpff_message_get_attachment))
            {
                if (Libpff.libpff_attachment_get_data_size(attachment, out ulong size) == 1)
                {
                    byte[] data = new byte[size];
                    Libpff.libpff_attachment_data_read_buffer(attachment, data, (nuint)size);
                    body.Attachments.Add(Libpff.GetString(attachment, 0x3707) ?? Libpff.GetString(attachment, 0x3704) ?? "attachment", data);
                }
                IntPtr attachmentItem = attachment;
                Libpff.libpff_item_free(ref attachmentItem);
            }
            message.Body = body.ToMessageBody();

            // MimeKit's own Message-Id gives way to the message's, written as "Message-ID".
            string messageId = internetMessageId ?? Regex.Match(Libpff.GetString(item, 0x007D) ?? "", @"^Message-ID:\s*(<[^>]*>)", RegexOptions.IgnoreCase | RegexOptions.Multiline).Groups[1].Value;
            message.Headers.Remove(HeaderId.MessageId);
            if (messageId != "")
            {
                message.Headers.Add("Message-ID", messageId);
            }
        }

        public MapiMessageFlags Flags { get; }

        public string[] Categories { get; }

        /// <summary>
        /// Only what the constructor copied into the MimeMessage is written, and saveOptions is
        /// ignored, so the output is always MIME. Aspose.Email's Save instead follows the options
        /// (MSG for MsgSaveOptions, for example) and converts from the message's full set of MAPI
        /// properties.
        /// </summary>
        public void Save(string fileName, SaveOptions saveOptions)
        {
            message.WriteTo(fileName);
        }

        // PT_MV_UNICODE as stored: the number of strings, their offsets, then the UTF-16LE strings.
        private static string[] ReadMultiValueStrings(MapiProperty property)
        {
            if (property == null)
            {
                return null;
            }
            byte[] data = property.Data;
            int count = BitConverter.ToInt32(data, 0);
            var strings = new List<string>();
            for (int i = 0; i < count; i++)
            {
                int offset = BitConverter.ToInt32(data, 4 + 4 * i);
                int end = i + 1 < count ? BitConverter.ToInt32(data, 8 + 4 * i) : data.Length;
                strings.Add(Encoding.Unicode.GetString(data, offset, end - offset));
            }
            return strings.ToArray();
        }
    }
}
