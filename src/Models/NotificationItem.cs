/*
 * Bindable state of one notification, either a plain message or a transcription/translation queue
 * entry with progress. Setters go through SetProperty, and those feeding a computed property also
 * raise change for it when SetProperty reports a change: Title for HasTitle, both queue flags for
 * IsSimpleMessage, and Progress for IsIndeterminate. Type, AutoHideDuration and OnClick are plain
 * auto-properties that raise no change notification, so bindings only see their values as read
 * when they first bind.
 */
using System;
using NordaFen.ViewModels;

namespace NordaFen.Models
{
    public class NotificationItem : ViewModelBase
    {
        private string _message = "";
        private bool _isActive = true;
        
        private string _langueSourceCode = "";
        private string _langueCibleCode = "";
        /// <summary>
        /// Starts null rather than empty, so HasTitle is false until a non-blank title is assigned.
        /// </summary>
        private string _title;
        private string _subtitle = "";
        private string _progressPercentText = "";
        private double _progress;
        private bool _isTranscriptionQueue;
        private bool _isTranslationQueue;

        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public string Title
        {
            get => _title;
            set
            {
                if (SetProperty(ref _title, value))
                {
                    OnPropertyChanged(nameof(HasTitle));
                }
            }
        }

        /// <summary>
        /// Whitespace-only titles count as absent, so a title of " " leaves HasTitle false.
        /// </summary>
        public bool HasTitle => !string.IsNullOrWhiteSpace(_title);

        public bool IsActive
        {
            get => _isActive;
            set => SetProperty(ref _isActive, value);
        }

        public NotificationType Type { get; set; }

        public bool IsTranscriptionQueue
        {
            get => _isTranscriptionQueue;
            set
            {
                if (SetProperty(ref _isTranscriptionQueue, value))
                    OnPropertyChanged(nameof(IsSimpleMessage));
            }
        }

        public bool IsTranslationQueue
        {
            get => _isTranslationQueue;
            set
            {
                if (SetProperty(ref _isTranslationQueue, value))
                    OnPropertyChanged(nameof(IsSimpleMessage));
            }
        }

        /// <summary>
        /// True only when neither queue flag is set. Both flag setters notify this property, so it
        /// stays current without a backing field.
        /// </summary>
        public bool IsSimpleMessage => !IsTranscriptionQueue && !IsTranslationQueue;

        public string LangueSourceCode
        {
            get => _langueSourceCode;
            set => SetProperty(ref _langueSourceCode, value);
        }

        public string LangueCibleCode
        {
            get => _langueCibleCode;
            set => SetProperty(ref _langueCibleCode, value);
        }

        public double Progress
        {
            get => _progress;
            set
            {
                if (SetProperty(ref _progress, value))
                {
                    OnPropertyChanged(nameof(IsIndeterminate));
                }
            }
        }

        /// <summary>
        /// Exactly zero counts as unknown progress. A job reporting 0 reads as indeterminate until
        /// its first non-zero value, and any later value other than 0 reads as determinate.
        /// </summary>
        public bool IsIndeterminate => Progress == 0;

        public TimeSpan? AutoHideDuration { get; set; }

        public string Subtitle
        {
            get => _subtitle;
            set => SetProperty(ref _subtitle, value);
        }

        public string ProgressPercentText
        {
            get => _progressPercentText;
            set => SetProperty(ref _progressPercentText, value);
        }

        public Action? OnClick { get; set; }
    }
}
