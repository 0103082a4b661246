/*
 * Builds the entities, uploaded files and Excel workbooks that the test classes seed or send, so
 * each test states only what differs from a plain valid case. NextDpi draws from one process-wide
 * counter, so every call yields a new DPI even when tests run in parallel. The other builders hold
 * no state: they only set fields and leave saving to the caller, and Persona reads the id of the
 * user it is given.
 */
using System;
using System.IO;
using System.Threading;
using ClosedXML.Excel;
using Domain;
using Microsoft.AspNetCore.Http;

namespace Tests
{
    /// <summary>
    /// Builders of the rows and files that the tests seed.
    /// </summary>
    public static class Data
    {
        /// <summary>
        /// Shared by all callers through Interlocked; the first DPI drawn uses 10000001, and
        /// numbers stay eight digits until the counter passes 99999999.
        /// </summary>
        private static int _next = 10000000;

        /// <summary>
        /// A new valid DPI (CUI): 8 digits, their check digit, department 01, municipality 01.
        /// </summary>
        public static string NextDpi()
        {
            while (true)
            {
                // Digits are weighted 2 to 9 from the left and the sum is taken mod 11; a
                // remainder of 10 has no single digit, so that number is skipped and the loop
                // draws the next. Example: 10000001 gives 1*2 + 1*9 = 11, remainder 0, so the DPI
                // is 1000000100101.
                var numero = Interlocked.Increment(ref _next).ToString();
                int total = 0;
                for (int i = 0; i < 8; i++) total += (numero[i] - '0') * (i + 2);
                if (total % 11 < 10) return numero + (total % 11) + "0101";
            }
        }

        /// <summary>
        /// The valid NIT of a number: the number followed by its check digit.
        /// </summary>
        public static string NitOf(string numero)
        {
            // Weights run from Length+1 down to 2 at the last digit; a result of 10 is written as
            // K, and a sum divisible by 11 folds to 0. Example: 1234567 weighs 8 down to 2 for a
            // sum of 112, 112 mod 11 is 2, 11 - 2 = 9, so the NIT is 12345679.
            int total = 0, factor = numero.Length + 1;
            foreach (var c in numero) total += (c - '0') * factor--;
            int modulo = (11 - total % 11) % 11;
            return numero + (modulo == 10 ? "K" : modulo.ToString());
        }

        /// <summary>
        /// The normalized name is the user name in upper invariant case, so lookups by user name
        /// can find the seeded row; dpi may stay null for staff users.
        /// </summary>
        public static AppUser User(string userName, string dpi = null)
        {
            return new AppUser
            {
                UserName = userName,
                NormalizedUserName = userName.ToUpperInvariant(),
                Email = userName + "@example.org",
                DisplayName = "Ana " + userName,
                DPI = dpi,
                Nombres = "Ana",
                Apellidos = userName
            };
        }

        /// <summary>
        /// The NIT is built from the first seven characters of dpi, so dpi needs at least seven,
        /// and user.Id must already hold the key the persona points at.
        /// </summary>
        public static SGPersona Persona(AppUser user, string dpi)
        {
            return new SGPersona
            {
                AppUserId = user.Id,
                DPI = dpi,
                NIT = NitOf(dpi.Substring(0, 7)),
                Nombres = user.Nombres,
                Apellidos = user.Apellidos,
                FechaNacimiento = "1990-05-01",
                Genero = "F",
                Celular = "55550000",
                LabActividadEconomica = "PUB",
                LabEntidad = "Ministerio"
            };
        }

        public static CATCursos Curso(string codigo, string nombre, AreaFormacion area)
        {
            return new CATCursos { CodigoCurso = codigo, Nombre = nombre, AreaFormacion = area, Modalidad = "Virtual", Nivel = "1", Certificacion = 1, Estado = 1, IsActive = true };
        }

        public static CATEdiciones Edicion(CATCursos curso, string codigoCuenta, int numero = 1)
        {
            // The enrolment window closed yesterday and the course runs from yesterday to 60 days
            // ahead, so the edition is in progress whenever the test runs.
            var now = DateTime.Now;
            return new CATEdiciones
            {
                CATCursos = curso,
                CodigoCuenta = codigoCuenta,
                Nombre = curso.Nombre + " " + numero,
                NumeroEdicion = numero,
                Year = now.Year,
                is_active = true,
                Estado = 1,
                LimiteCupo = 30,
                FechaDeInicioInscripcion = now.AddDays(-30),
                FechaDeFinalizacionInscripcion = now.AddDays(-1),
                FechaDeInicioDuracion = now.AddDays(-1),
                FechaDeFinalizacionDuracion = now.AddDays(60)
            };
        }

        public static CCTCuenta Cuenta(string idCliente, string cuenta, decimal saldo)
        {
            // Initial and current balance start equal; tests pass 0 for a settled account and a
            // positive amount for one with a balance owed.
            return new CCTCuenta { IdCliente = idCliente, Cuenta = cuenta, SaldoInicial = saldo, SaldoActual = saldo, FechaApertura = DateTime.Now, FechaUltimoMovimiento = DateTime.Now };
        }

        public static IFormFile File(byte[] content, string fileName)
        {
            // The form field name is file and the length covers the whole array.
            return new FormFile(new MemoryStream(content), 0, content.Length, "file", fileName);
        }

        /// <summary>
        /// An .xlsx workbook with one sheet holding the rows, the first being the header.
        /// </summary>
        public static byte[] Xlsx(params object[][] rows)
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("Hoja1");
            for (int r = 0; r < rows.Length; r++)
            {
                for (int c = 0; c < rows[r].Length; c++)
                {
                    // ClosedXML cells are 1-based, hence r + 1 and c + 1; FromObject keeps numbers
                    // as numbers and strings as text, and rows may differ in length.
                    sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
                }
            }
            using var stream = new MemoryStream();
            // The workbook is saved into memory and returned as the bytes of an .xlsx file.
            workbook.SaveAs(stream);
            return stream.ToArray();
        }
    }
}
