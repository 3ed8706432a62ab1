using System.IO;

namespace Alnotor.Hosting
{
    public static class WebConfigInitializer
    {
        /// <summary>
        /// Проверяет, что в папке сервиса базы данных есть файл; если нет, копирует его из первой папки-источника, где он есть.
        /// </summary>
        public static void Initialize(string folder, string[] sourceFolders, string fileName)
        {
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, fileName);
            if (File.Exists(target))
                return;

            foreach (var source in sourceFolders)
            {
                var sourceFile = Path.Combine(source ?? "", fileName);
                if (File.Exists(sourceFile))
                {
                    File.Copy(sourceFile, target);
                    return;
                }
            }
            throw new FileNotFoundException($"Файл '{fileName}' не найден в папках: {string.Join("; ", sourceFolders)}", fileName);
        }
    }
}
