/*
 * Checks the settings form against TestSettings and the real ServiceSettings file. The form test
 * builds an Exam without registering, so the server runs and TestSettings.Stored holds localhost,
 * the server's port and workplace 1. The form reads those through TestSettings and saves back into
 * Stored, and its messages land in TestMessages.Last. The file test works on ServiceSettings' own
 * file and deletes it before and after.
 */
using Catel.IoC;
using Forward.NetExam.Common;
using NetExamClient.Service;
using NetExamClient.Settings;
using NetExamClient.ViewModels;
using Xunit;

namespace NetExamClient.Tests
{
    public class SettingsTests
    {
        /// <summary> The settings form as SettingsApplicationBootstrapper makes it. </summary>
        [Fact]
        public void SettingsFormValidatesSavesCancelsAndTestsTheConnection()
        {
            using (var exam = new Exam(register: false))
            {
                // TypeFactory builds the form from the service locator, where Exam registered
                // TestSettings and TestMessages.
                var form = TypeFactory.Default.CreateInstance<ServiceSettingsFormViewModel>();
                var messages = (TestMessages)exam.Resolve<IMsgWindowService>();
                Assert.Equal(("localhost", exam.Port, 1), (form.ServerName, form.Port, form.WorkPlaceNum));
                // Nothing has been edited yet, so Cancel is off.
                Assert.False(form.CancelEditCommand.CanExecute());

                // A blank name is refused with a message, and Stored keeps localhost.
                form.ServerName = " ";
                form.SaveSettingsCommand.Execute();
                Assert.Equal("Введите имя сервера.", messages.Last);
                Assert.Equal("localhost", TestSettings.Stored.ServerName);

                // The edit enables Cancel, which puts the stored name back.
                Assert.True(form.CancelEditCommand.CanExecute());
                form.CancelEditCommand.Execute();
                Assert.Equal("localhost", form.ServerName);

                // The server on Exam's port answers, so the connection test succeeds.
                form.TryConnectCommand.Execute();
                Assert.True(form.TestResult);
                Assert.Equal("Подключение установлено", form.TestResultText);
                // FreePort returns a port whose listener has already been stopped, so nothing
                // answers there.
                form.Port = Exam.FreePort();
                form.TryConnectCommand.Execute();
                Assert.False(form.TestResult);
                Assert.NotEqual("Подключение установлено", form.TestResultText);

                form.ServerName = "exam-server";
                form.WorkPlaceNum = 3;
                form.RunAutomatically = true;
                form.SaveSettingsCommand.Execute();
                // Port is nullable on the form, hence the Value.
                Assert.Equal(("exam-server", form.Port.Value, 3, true), TestSettings.Stored);
                // A new form reads Stored again through the TestSettings constructor.
                var reopened = TypeFactory.Default.CreateInstance<ServiceSettingsFormViewModel>();
                Assert.Equal(("exam-server", form.Port, 3, true), (reopened.ServerName, reopened.Port, reopened.WorkPlaceNum, reopened.RunAutomatically));
            }
        }

        /// <summary> The real settings file; WorkPlaceNum is left out, its getter reaches WPF's App. </summary>
        [Fact]
        public void ServiceSettingsHaveDefaultsAndRoundTripTheirFile()
        {
            // The first instance only supplies the file path; deleting the file and building anew
            // makes the defaults be read.
            var settings = new ServiceSettings(new NetExamProductConfiguration());
            System.IO.File.Delete(settings.FullPathFile);
            settings = new ServiceSettings(new NetExamProductConfiguration());
            try
            {
                Assert.Equal(("", 5555, false), (settings.ServerName, settings.Port, settings.RunAutomatically));
                settings.ServerName = "exam-server";
                settings.Port = 6000;
                settings.RunAutomatically = true;
                settings.WorkPlaceNum = 4;
                settings.SaveSettings();

                var read = new ServiceSettings(new NetExamProductConfiguration());
                Assert.Equal(("exam-server", 6000, true), (read.ServerName, read.Port, read.RunAutomatically));
                // WorkPlaceNum 4 is checked in the saved XML text instead of through its getter.
                Assert.Contains("<WorkPlaceNum>4</WorkPlaceNum>", System.IO.File.ReadAllText(settings.FullPathFile));
            }
            finally
            {
                // Deleting again lets the next run start from the defaults as well.
                System.IO.File.Delete(settings.FullPathFile);
            }
        }
    }
}
