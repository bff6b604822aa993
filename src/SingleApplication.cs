using System;
using System.IO;
using System.Windows.Forms;

namespace SingleInstance
{
    /// <summary>
    /// Запуск формы как главного окна приложения: одновременно работает только одна копия программы.
    /// Копию держит блокировка файла во временной папке (именованный Mutex под Mono виден только своему процессу).
    /// </summary>
    public static class SingleApplication
    {
        public static void Run(Form form)
        {
            String lockPath = Path.Combine(Path.GetTempPath(), "bm95chat.lock");
            using (FileStream lockFile = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                try
                {
                    lockFile.Lock(0, 1);
                }
                catch (IOException)
                {
                    // программа уже запущена
                    return;
                }
                Application.Run(form);
            }
        }
    }
}
