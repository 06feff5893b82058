/*
 * Each key equals the name of its AppResources property, through nameof, so renaming or removing a
 * property breaks the build instead of a lookup at run time. The keys are const, so their strings
 * are compiled into the code that uses them.
 */
namespace Syrivan.Smart.Localization
{
    /// <summary>
    /// Resource keys for Translator.
    /// </summary>
    public static class TranslationKeys
    {
        /// <summary>
        /// The value is the key string itself, for example "AlertMessageCannotBeBlank", not the
        /// translated text.
        /// </summary>
        public const string AlertMessageCannotBeBlank = nameof(AppResources.AlertMessageCannotBeBlank);
        public const string AlertMessageConfirmSceneDeletion = nameof(AppResources.AlertMessageConfirmSceneDeletion);
        public const string AlertMessageConnectionFailed = nameof(AppResources.AlertMessageConnectionFailed);
        public const string AlertMessageDeviceCommunicationError = nameof(AppResources.AlertMessageDeviceCommunicationError);
        public const string AlertMessageSceneDeletionFailed = nameof(AppResources.AlertMessageSceneDeletionFailed);
        public const string AlertMessageUpdateSceneFailed = nameof(AppResources.AlertMessageUpdateSceneFailed);
        public const string AlertMessageUpdateSceneSuccessful = nameof(AppResources.AlertMessageUpdateSceneSuccessful);
        public const string AlertTitleConfirmation = nameof(AppResources.AlertTitleConfirmation);
        public const string AlertTitleError = nameof(AppResources.AlertTitleError);
        public const string AlertTitleMissingInput = nameof(AppResources.AlertTitleMissingInput);
        public const string AlertTitleSuccess = nameof(AppResources.AlertTitleSuccess);
        public const string FieldName = nameof(AppResources.FieldName);
        public const string ObjectTypeDevices = nameof(AppResources.ObjectTypeDevices);
        public const string ObjectTypeGroups = nameof(AppResources.ObjectTypeGroups);
        public const string StatusMessageConnecting = nameof(AppResources.StatusMessageConnecting);
        /// <summary>
        /// A new key needs a matching AppResources property, or nameof will not compile.
        /// </summary>
        public const string StatusMessageDeletingSceneConfiguration = nameof(AppResources.StatusMessageDeletingSceneConfiguration);
    }
}
