/*
 * Backs the dialog for editing the server connection settings. The constructor copies the stored
 * IServiceSettings values into bindable properties, which the user can edit, revert to the stored
 * values, test or save. Saving and testing both run validation through ValidateFields first and
 * stop on the first error, showing it in a message window. Saving writes the values back, persists
 * them and closes the dialog with a positive result. Testing builds a net.tcp address from the
 * server name and port, asks the server whether this workplace can initialize, and reports the
 * outcome in TestResult and TestResultText without saving anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Catel.Data;
using Catel.IoC;
using Catel.MVVM;
using Forward.NetExam.Common;
using Forward.Toolkit.Localization;
using Forward.Toolkit.WMI;
using NetExamClient.Service;
using NetExamClient.Settings;

namespace NetExamClient.ViewModels
{
    /// <summary>
    /// ViewModel окна настроек подключения к серверу
    /// </summary>
    public class ServiceSettingsFormViewModel : ViewModelBase
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceSettingsFormViewModel"/> class.
        /// </summary>
        /// <param name="serviceSettings"></param>
        /// <param name="localizationService"></param>
        /// <param name="msgWindowService"></param>
        public ServiceSettingsFormViewModel(IServiceSettings serviceSettings, ILocalizationService localizationService, IMsgWindowService msgWindowService)
        {
            _serviceSettings = serviceSettings;
            _localizationService = localizationService;
            _msgWindowService = msgWindowService;
            //сразу задаем все значения свойствам вьюмодели из файла настроек
            UpdateProperties();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Метод обновления свойств формы согласно данным из файла конфигурации
        /// </summary>
        private void UpdateProperties()
        {
            // Used both at construction and by CancelEdit, so in both cases the four edited fields
            // end up matching the stored settings.
            ServerName = _serviceSettings.ServerName;
            Port = _serviceSettings.Port;
            WorkPlaceNum = _serviceSettings.WorkPlaceNum;
            RunAutomatically = _serviceSettings.RunAutomatically;
        }

        /// <summary>
        /// Метод проверки корректности введенных полей (валидация)
        /// </summary>
        /// <param name="validationResults"></param>
        protected override void ValidateFields(List<IFieldValidationResult> validationResults)
        {
            //проверка введен ли номер сервера
            if (string.IsNullOrWhiteSpace(ServerName))
            {
                // Errors are attached to the specific property so the form can mark that field;
                // the messages come from localization with a built-in fallback.
                validationResults.Add(FieldValidationResult.CreateError(ServerNameProperty, _localizationService.GetValueOrDefault("ServiceSettingsForm.Number", "Введите имя сервера.")));
            }

            //проверка корректности введенного порта
            if (Port is null or < 1 or > 65535)
            {
                // The accepted range is 1 to 65535, the valid TCP port numbers; an empty field
                // (null), 0 or 70000 is rejected.
                validationResults.Add(FieldValidationResult.CreateError(PortProperty, _localizationService.GetValueOrDefault("ServiceSettingsForm.WrongPort", "Номер порта введен неверно.")));
            }

            //проверка корректности введеннонго номера рабочего места
            if (WorkPlaceNum is null or < 1)
            {
                // Only a lower bound is checked, so null and 0 are rejected and the registered
                // default of 0 fails until a real number is entered; no upper limit is enforced
                // here.
                validationResults.Add(FieldValidationResult.CreateError(WorkPlaceNumProperty, _localizationService.GetValueOrDefault("ServiceSettingsForm.OneTwo", "Номер рабочего места введен неверно. Введите значение от 1 до максимально допустимого для вашей лицензии.")));
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Имя сервера
        /// </summary>
        public string ServerName
        {
            get { return GetValue<string>(ServerNameProperty); }
            set { SetValue(ServerNameProperty, value); }
        }

        /// <summary>
        /// Порт сервера
        /// </summary>
        public int? Port
        {
            // Nullable; ValidateFields treats null as invalid.
            get { return GetValue<int?>(PortProperty); }
            set { SetValue(PortProperty, value); }
        }

        /// <summary>
        /// Номер рабочего места
        /// </summary>
        public int? WorkPlaceNum
        {
            get { return GetValue<int?>(WorkPlaceNumProperty); }
            set { SetValue(WorkPlaceNumProperty, value); }
        }

        /// <summary>
        /// Запускать клиентскою программу автоматически перед входом в систему
        /// </summary>
        public bool RunAutomatically
        {
            get { return GetValue<bool>(RunAutomaticallyProperty); }
            set { SetValue(RunAutomaticallyProperty, value); }
        }


        /// <summary>
        /// Информация о результатах проверки соединения
        /// </summary>
        public string TestResultText
        {
            // Set only by TryConnect, holding either the localized success message or the failure
            // reason.
            get { return GetValue<string>(TestResultTextProperty); }
            set { SetValue(TestResultTextProperty, value); }
        }

        /// <summary>
        /// Результат проверки соединения
        /// </summary>
        public bool TestResult
        {
            get { return GetValue<bool>(TestResultProperty); }
            set { SetValue(TestResultProperty, value); }
        }

        #endregion

        #region Commands

        private Command _saveSettingsCommand;
        /// <summary>
        /// Метод сохранения настроек соединения с сервером в конфигурационный файл
        /// </summary>
        public Command SaveSettingsCommand
        {
            get
            {
                // Created lazily once. CanSaveSettings always allows execution, so invalid input
                // is caught inside SaveSettings instead of by disabling the command.
                return _saveSettingsCommand ?? (_saveSettingsCommand = new Command(SaveSettings, CanSaveSettings));
            }
        }

        private void SaveSettings()
        {
            //делаем валидацию формы
            Validate(true);

            // Only the first error is reported even when several fields are invalid, and nothing
            // is written in that case.
            if (this.GetValidationContext().HasErrors)
            {
                IValidationResult validationResult = this.GetValidationContext().GetErrors().First();
                _msgWindowService.Show(validationResult.Message);
                return;
            }


            //если все проверки прошли успешно сохраняем данные
            _serviceSettings.ServerName = ServerName;
            // Validation above guarantees that Port and WorkPlaceNum are set at this point, so
            // both null checks pass.
            if (Port != null) _serviceSettings.Port = (int)Port;
            if (WorkPlaceNum != null) _serviceSettings.WorkPlaceNum = (int)WorkPlaceNum;
            _serviceSettings.RunAutomatically = RunAutomatically;
            // The settings object's properties are updated first and SaveSettings then persists
            // them in one call.
            _serviceSettings.SaveSettings();
            //указываем результат диалогового окна Ок
            CloseViewModelAsync(true);
        }

        private bool CanSaveSettings()
        {
            return true;
        }

        private Command _cancelEditCommand;
        /// <summary>
        /// Метод отмены внесенных изменений на форме
        /// </summary>
        public Command CancelEditCommand
        {
            // Enabled only while the form differs from the stored settings, as decided by
            // CanCancelEdit.
            get { return _cancelEditCommand ?? (_cancelEditCommand = new Command(CancelEdit, CanCancelEdit)); }
        }

        private void CancelEdit()
        {
            // Overwrites the four edited fields with the stored values; the test result fields are
            // left as they are.
            UpdateProperties();
        }

        private bool CanCancelEdit()
        {
            // Compares field by field. Example: changing Port from 5555 to 5556 enables Cancel,
            // and changing it back disables it again.
            return !(ServerName == _serviceSettings.ServerName && Port == _serviceSettings.Port &&
                     WorkPlaceNum == _serviceSettings.WorkPlaceNum && RunAutomatically == _serviceSettings.RunAutomatically);
        }

        private Command _tryConnectCommand;
        /// <summary>
        /// Метод проверки соединения с сервером
        /// </summary>
        public Command TryConnectCommand
        {
            get
            {
                return _tryConnectCommand ?? (_tryConnectCommand = new Command(TryConnect));
            }
        }

        private void TryConnect()
        {
            //сделваем валидацию полей
            Validate(true);

            // Testing uses the same validation as saving, so Address never sees a null Port.
            if (this.GetValidationContext().HasErrors)
            {
                IValidationResult validationResult = this.GetValidationContext().GetErrors().First();
                _msgWindowService.Show(validationResult.Message);
                return;
            }

            try
            {
                //попытка установить соединение с сервером 
                using (var srv = TypeFactory.Default.CreateInstanceWithParametersAndAutoCompletion<NetExamServiceClient>(Address, null))
                {
                    // The client above is created through Catel's type factory with the address
                    // and null as its first arguments, and any remaining constructor arguments are
                    // resolved automatically; it is disposed when the using block exits.
                    // CanInitialize receives the workplace number as text and this machine's
                    // unique ID.
                    if (srv.CanInitialize(WorkPlaceNum.ToString(), MachineInfo.GetPCUniqueID()))
                    {
                        TestResultText = _localizationService.GetValueOrDefault("ServiceSettingsForm.Connected", "Подключение установлено");
                        TestResult = true;
                    }
                    else
                    {
                        // A refusal is turned into an exception so it reaches the general catch
                        // below, which reports it like any other failure with the workplace number
                        // appended.
                        throw new Exception(_localizationService.GetValueOrDefault("SrvClient.NoRegister", "Сервер не подтвердил регистрацию рабочего места") + " " + WorkPlaceNum);
                    }
                }
            }
            catch (EndpointNotFoundException)
            {
                // Caught before the general handler so an unreachable endpoint gets its own
                // message without the exception text.
                TestResult = false;
                TestResultText = _localizationService.GetValueOrDefault("ServiceSettingsForm.NoConnectServer", "Нет подключения к серверу");
            }
            catch (Exception e)
            {
                TestResult = false;
                // The exception message is appended to the localized prefix, so the user sees the
                // underlying reason.
                TestResultText = _localizationService.GetValueOrDefault("ServiceSettingsForm.NoConnected", "Подключение не установлено: ") + e.Message;
            }

        }

        /// <summary>
        /// Метод формирования адреса для подключения к WCF-сервису
        /// </summary>
        /// <returns></returns>
        internal Uri Address
        {
            get
            {
                return new UriBuilder("net.tcp", ServerName, (int)Port, @"NetExamService").Uri;
            }
        }
        #endregion

        #region Fields

        public static readonly PropertyData ServerNameProperty = RegisterProperty(nameof(ServerName), typeof(string), null, null, true, true, true);
        /// <summary>
        /// These registered defaults, port 5555 and workplace 0, apply until UpdateProperties
        /// assigns the stored values.
        /// </summary>
        public static readonly PropertyData PortProperty = RegisterProperty(nameof(Port), typeof(int?), 5555, null, true, true, true);
        public static readonly PropertyData WorkPlaceNumProperty = RegisterProperty(nameof(WorkPlaceNum), typeof(int?), 0, null, true, true, true);
        public static readonly PropertyData RunAutomaticallyProperty = RegisterProperty(nameof(RunAutomatically), typeof(bool), false, null, true, true, true);
        public static readonly PropertyData TestResultTextProperty = RegisterProperty(nameof(TestResultText), typeof(string), null, null, true, true, true);
        public static readonly PropertyData TestResultProperty = RegisterProperty(nameof(TestResult), typeof(bool), null, null, true, true, true);

        private readonly IServiceSettings _serviceSettings;
        private readonly ILocalizationService _localizationService;
        private readonly IMsgWindowService _msgWindowService;
        #endregion
    }
}
