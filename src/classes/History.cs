using System;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;

namespace quadeZa.classes
{
    class History : INotifyPropertyChanged
    {
        public static bool IsValidEmail(string email)
        {
            var regex = new Regex(@"(\w+@[a-zA-Z0-9_-]+?\.[a-zA-Z]{2,6})");
            return regex.IsMatch(email);
        }
        public event PropertyChangedEventHandler PropertyChanged;

        private int id;

        public int Id
        {
            get { return id; }
            set
            {
                id = value;
                NotifyPropertyChanged("Id");
            }
        }

        private string file_url;
        public string FileUrl
        {
            get { return file_url; }
            set
            {
                file_url = value;
                NotifyPropertyChanged("FileUrl");
            } 
        }

        private string type;
        private string text;
        private string dataTypeIcon;
        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                // A null Text throws on StartsWith and, like an empty one, is replaced by the file
                // name of FileUrl, so FileUrl must be set first for image entries to show a name.
                try
                {
                    if (text.StartsWith("www.") | text.StartsWith("http://") | text.StartsWith("https://"))
                    {
                        DataTypeIcon = @"\images\globe.ico";
                    }
                    else if (IsValidEmail(text))
                    {
                        DataTypeIcon = @"\images\mail.png";
                        
                    }
                    else if (string.IsNullOrEmpty(text))
                    {
                         // The field is assigned directly, leaving the icon unchanged.
                         text = Path.GetFileName(file_url);
                    }
                }
                catch (Exception)
                {
                    text = Path.GetFileName(file_url);
                }
                NotifyPropertyChanged("Text");
            }
        }

        public string Type
        {
            get { return type; }
            set
            {
                type = value;
                NotifyPropertyChanged("Type");
                // Types other than these two leave the icon as it was.
                switch (type)
                {
                    case "TextClipboard":
                        DataTypeIcon = @"\images\TextGreen.png";
                        break;
                    case "ImageClipboard":
                        DataTypeIcon = @"\images\image.png";
                        break;
                }
            }
        }

        public string DataTypeIcon
        {
            get { return dataTypeIcon; }
            set
            {
                dataTypeIcon = value;
                NotifyPropertyChanged("DataTypeIcon");
            }
        }

        private DateTime created_at;
        public DateTime CreatedAt
        {
            get { return created_at; }
            set
            {
                created_at = value;
                NotifyPropertyChanged("CreatedAt");
            } 
        }
        private void NotifyPropertyChanged(String propertyName)
        {
            // Copying the handler first avoids a race with a subscriber leaving between the check
            // and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
