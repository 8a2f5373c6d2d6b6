/*
 * One database name paired with its recovery model text, both starting empty.
 */
namespace SQLBackupMaster.Data.Reporting
{
    public class RecoveryModel
    {
        private string _name = string.Empty;

        private string _model = string.Empty;

        public string Name
        {
            get => _name;

            set => _name = value;
        }

        public string Model
        {
            get => _model;

            set => _model = value;
        }
    }
}
