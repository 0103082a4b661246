/*
 * Checks the course, edition, prerequisite and instructor queries and commands. Each test seeds a
 * small catalogue of areas, courses and editions, sends one or more requests through the fixture,
 * and asserts on the returned DTOs or the stored rows. Rows that reference an edition or a person
 * are seeded in a second Seed call, because generated ids are only known after the first save.
 * Many tests seed a near miss next to the expected row, such as another area, an inactive edition
 * or a padded level, so the assertions show what each filter leaves out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Application.DTOs;
using Domain;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Tests
{
    public class CoursesTests : BackendTest
    {
        public CoursesTests(BackendFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Builds a course with the given mode, level and certification, so each test varies only
        /// what the query under test filters on.
        /// </summary>
        private static CATCursos Course(AreaFormacion area, string code, string name, string mode = "Virtual", string nivel = "1", int certificacion = 1)
        {
            var course = Data.Curso(code, name, area);
            course.Modalidad = mode;
            course.Nivel = nivel;
            course.Certificacion = certificacion;
            return course;
        }

        /// <summary>
        /// Creates a user and its person record with a fresh DPI. The tests expect such a person to
        /// be named "Ana" followed by the user name, as in "Ana docente".
        /// </summary>
        private async Task<SGPersona> SeedPerson(string userName)
        {
            var dpi = Data.NextDpi();
            var user = Data.User(userName, dpi);
            var persona = Data.Persona(user, dpi);
            await F.Seed(user, persona);
            return persona;
        }

        [Fact]
        public async Task List_pages_courses_with_and_without_the_mode_filter()
        {
            var area = new AreaFormacion { Nombre = "Finanzas" };
            var redaccion = Course(area, "103", "Redaccion", "Presencial");
            // Of the three courses, only Redaccion is in "Presencial" mode, and only it has an
            // edition.
            await F.Seed(Course(area, "101", "Excel"), Course(area, "102", "Word"), redaccion, Data.Edicion(redaccion, "11-01-01-26"));

            var all = await F.Send(new Application.CATCurso.List.Query { Size = 2, PageNumber = 1 });
            var presencial = await F.Send(new Application.CATCurso.List.Query { Size = 2, TypeMod = "Presencial" });

            Assert.True(all.IsSuccess);
            Assert.Equal(3, all.Value.TotalRecords);
            // A page size of 2 over three courses gives ceil(3 / 2) = 2 pages, with two records on
            // the first page.
            Assert.Equal(2, all.Value.TotalPages);
            Assert.Equal(2, all.Value.Records.Count);
            var course = Assert.Single(presencial.Value.Records);
            Assert.Equal(("Redaccion", "Finanzas"), (course.Nombre, course.AreaFormacion.Nombre));
            // The mode filter keeps a single course and brings along its area name and its one
            // edition.
            Assert.Equal("11-01-01-26", Assert.Single(course.Edicion).CodigoCuenta);
            Assert.Equal(1, presencial.Value.TotalRecords);
        }

        [Fact]
        public async Task ListByCategory_matches_the_number_against_Nivel()
        {
            var area = new AreaFormacion { Nombre = "Finanzas" };
            // CodigoDireccion 5 must match Nivel "5" but not "05", so leading zeros are not
            // ignored.
            await F.Seed(Course(area, "101", "Excel", nivel: "5"), Course(area, "102", "Word", nivel: "05"));

            var result = await F.Send(new Application.CATCurso.ListByCategory.Query { CodigoDireccion = 5 });

            Assert.True(result.IsSuccess);
            Assert.Equal("Excel", Assert.Single(result.Value).Nombre);
        }

        [Fact]
        public async Task ListByCategoryFilter_lists_courses_with_an_active_edition_its_enrollments_and_instructor()
        {
            var area = new AreaFormacion { Nombre = "Finanzas" };
            var excel = Course(area, "101", "Excel", nivel: "5");
            var edition = Data.Edicion(excel, "11-01-01-26");
            var person = await SeedPerson("docente");
            // Word also has level 5 but no edition, so only Excel should be listed.
            await F.Seed(excel, edition, Course(area, "102", "Word", nivel: "5", certificacion: 2));
            // Seeded after the first call so that edition.Id is set. The same person is both
            // enrolled in the edition and its instructor.
            await F.Seed(new CATInscripciones { AppUserId = person.AppUserId, CATEdicionesId = edition.Id, FechaInscripcion = DateTime.Now },
                new CATCatedraticos { CATEdicionesId = edition.Id, SGPersonaId = person.AppUserId });

            var result = await F.Send(new Application.CATCurso.ListByCategoryFilter.Query { CodigoDireccion = 5 });
            var none = await F.Send(new Application.CATCurso.ListByCategoryFilter.Query { CodigoDireccion = 9 });

            var course = Assert.Single(result.Value);
            Assert.Equal("Finanzas", course.AreaFormacion);
            // Editions is a single edition object here, not a list as in ListByAreaFormacion.
            var editionDto = Assert.IsType<LstCourseEditions>(course.Editions);
            Assert.Equal(edition.Id, editionDto.Id);
            Assert.Equal(1, editionDto.QtyEnrollments);
            Assert.Equal("Ana docente", editionDto.Catedratico);
            // A level that matches nothing gives success with an empty list, not a failure.
            Assert.True(none.IsSuccess);
            Assert.Empty(none.Value);
        }

        [Fact]
        public async Task ListByAreaFormacion_lists_the_area_courses_with_their_active_editions()
        {
            var area = new AreaFormacion { Nombre = "Finanzas" };
            var other = new AreaFormacion { Nombre = "Leyes" };
            var excel = Course(area, "101", "Excel");
            var active = Data.Edicion(excel, "11-01-01-26");
            // The closed edition is inactive and must not be listed. The Leyes course checks the
            // area filter.
            var closed = Data.Edicion(excel, "11-01-02-26", 2);
            closed.is_active = false;
            var person = await SeedPerson("docente");
            await F.Seed(excel, active, closed, Course(other, "102", "Civil"));
            await F.Seed(new CATCatedraticos { CATEdicionesId = active.Id, SGPersonaId = person.AppUserId },
                new CATInscripciones { AppUserId = person.AppUserId, CATEdicionesId = active.Id, FechaInscripcion = DateTime.Now });

            var result = await F.Send(new Application.CATCurso.ListByAreaFormacion.Query { AreaFormacionId = area.Id });

            var course = Assert.Single(result.Value);
            Assert.Equal("Excel", course.Nombre);
            // Only the active edition is returned, inside a list, with one enrolment and InCourse
            // set to true.
            var editionDto = Assert.Single(Assert.IsType<List<LstCourseEditions>>(course.Editions));
            Assert.Equal(active.Id, editionDto.Id);
            Assert.Equal(1, editionDto.QtyEnrollments);
            Assert.True(editionDto.InCourse);
            Assert.Equal("Ana docente", editionDto.Catedratico);
        }

        [Fact]
        public async Task ListByProfessor_lists_the_linked_courses_with_active_editions_first()
        {
            var area = new AreaFormacion { Nombre = "Finanzas" };
            var excel = Course(area, "101", "Excel");
            var old = Data.Edicion(excel, "11-01-01-25");
            old.is_active = false;
            var current = Data.Edicion(excel, "11-01-02-26", 2);
            var professor = Guid.NewGuid();
            // Courses are linked to a professor through a BioteCode equal to CodigoCurso. Word is
            // linked to another professor and must not appear.
            await F.Seed(excel, old, current, Course(area, "102", "Word"),
                new TblBioteRelProfessorCourse { ProfesorId = professor, BioteCode = "101" },
                new TblBioteRelProfessorCourse { ProfesorId = Guid.NewGuid(), BioteCode = "102" });

            var result = await F.Send(new Application.CATCurso.ListByProfessor.Query { Professor = professor });

            var course = Assert.Single(result.Value);
            Assert.Equal("101", course.CodigoCurso);
            // The current edition must come first, even though the old one was seeded first.
            Assert.Equal(new[] { current.Id, old.Id }, course.Ediciones.Select(e => e.Id));
            Assert.True(course.Ediciones[0].Current);
        }

        [Fact]
        public async Task ListCourses_searches_by_name_or_area_and_code_with_the_preinscription_account()
        {
            var area = new AreaFormacion { Nombre = "Finanzas" };
            var excel = Course(area, "101", "Excel");
            var edition = Data.Edicion(excel, "11-01-01-26");
            edition.PreInscripcion = true;
            // Civil, in the Leyes area, must not match the area search. Presupuesto has no edition
            // but should still appear by area.
            await F.Seed(excel, edition, Course(new AreaFormacion { Nombre = "Leyes" }, "102", "Civil"), Course(area, "103", "Presupuesto"));

            var byArea = await F.Send(new Application.CATCurso.ListCourses.Query { Search = "Finanzas" });
            var byCode = await F.Send(new Application.CATCurso.ListCourses.Query { Code = 101 });

            // Searching on the area name matches both Finanzas courses, in this order.
            Assert.Equal(new[] { "Excel", "Presupuesto" }, byArea.Value.Select(c => c.Name));
            var course = Assert.Single(byCode.Value);
            // Cod_curso carries the account code of the edition marked PreInscripcion, not
            // CodigoCurso.
            Assert.Equal("11-01-01-26", course.Cod_curso);
            Assert.Equal("Finanzas", course.AreaName);
        }

        [Fact]
        public async Task Update_overwrites_the_course_and_stores_image_and_banner()
        {
            var area = new AreaFormacion { Nombre = "Finanzas" };
            var excel = Course(area, "101", "Excel");
            await F.Seed(excel);
            var dto = new CursosDto { Id = excel.Id, CodigoCurso = "201", Nombre = "Excel avanzado", Modalidad = "Virtual", Nivel = "2", Certificacion = 1, AreaFormacionId = area.Id,
                image = Data.File(new byte[] { 1, 2, 3 }, "foto.png"), banner = Data.File(new byte[] { 4, 5 }, "banner.jpg") };

            // The code changes to 201, and the uploaded files are stored under the new code.
            var result = await F.Send(new Application.CATCurso.Update.Command { cursos = dto });
            // The second update sends no files, to show that the stored URLs survive it.
            dto.image = dto.banner = null;
            dto.Nombre = "Excel experto";
            var again = await F.Send(new Application.CATCurso.Update.Command { cursos = dto });
            // An id one past the only course matches nothing.
            var unknown = await F.Send(new Application.CATCurso.Update.Command { cursos = new CursosDto { Id = excel.Id + 1 } });

            Assert.True(result.IsSuccess);
            // The uploads are renamed to image and banner, keeping the extensions of foto.png and
            // banner.jpg. The URL is relative to the staticfiles folder under ContentRoot.
            Assert.Equal("Cursos/201/image.png", result.Value.imageUrl);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(F.ContentRoot, "staticfiles", "Cursos", "201", "image.png")));
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(Path.Combine(F.ContentRoot, "staticfiles", "Cursos", "201", "banner.jpg")));
            Assert.True(again.IsSuccess);
            var stored = await F.Query(db => db.CATCursos.SingleAsync());
            Assert.Equal(("201", "Excel experto", "2"), (stored.CodigoCurso, stored.Nombre, stored.Nivel));
            // The URLs stored by the first update are kept by the second.
            Assert.Equal(("Cursos/201/image.png", "Cursos/201/banner.jpg"), (stored.imageUrl, stored.bannerUrl));
            Assert.False(unknown.IsSuccess);
        }

        [Fact]
        public async Task ListMyCourses_lists_the_student_certified_courses_with_an_edition()
        {
            var area = new AreaFormacion { Nombre = "Finanzas" };
            var excel = Course(area, "101", "Excel", "Presencial", "2", 3);
            excel.Contacto = "cursos@example.org";
            excel.imageUrl = "img/excel.png";
            await F.Seed(excel, Data.Edicion(excel, "11-01-01-26"));
            // The certification course uses excel's Id, which ties the student's certified course
            // to the catalogue course and its edition.
            await F.Seed(new Usuarios_certificacion { SGPersonaId = "persona-1", Curso = new Cursos_certificacion { Id = excel.Id, Nombre = "Excel certificado", CodigoCuenta = "11-01-01-26", is_active = true } });

            var result = await F.Send(new Application.CAT.CATCursos.ListMyCourses.Query { Student = "persona-1" });
            var unknown = await F.Send(new Application.CAT.CATCursos.ListMyCourses.Query { Student = "persona-2" });

            var course = Assert.Single(result.Value);
            Assert.Equal("Excel certificado", course.Nombre);
            var edition = Assert.IsType<LstCourseEditions>(course.Editions);
            // The name comes from the certification record. The other fields come from the
            // catalogue course and its edition.
            Assert.Equal(("11-01-01-26", 3, "cursos@example.org", "Presencial", "img/excel.png", "2"), (edition.CodigoCuenta, edition.Certificacion, edition.Contacto, edition.Modalidad, edition.ImageUrl, edition.Nivel));
            Assert.Empty(unknown.Value);
        }

        [Fact]
        public async Task ListXcourse_lists_the_course_editions_and_fails_for_a_course_without_any()
        {
            var area = new AreaFormacion { Nombre = "Finanzas" };
            var excel = Course(area, "101", "Excel");
            var word = Course(area, "102", "Word");
            // Word is seeded without any edition.
            await F.Seed(excel, word, Data.Edicion(excel, "11-01-01-26"), Data.Edicion(excel, "11-01-02-26", 2));

            var result = await F.Send(new Application.CAT.CATEdiciones.ListXcourse.Query { CATCursosId = excel.Id });
            var none = await F.Send(new Application.CAT.CATEdiciones.ListXcourse.Query { CATCursosId = word.Id });

            Assert.Equal(new[] { "11-01-01-26", "11-01-02-26" }, result.Value.Select(e => e.CodigoCuenta).OrderBy(c => c));
            // A course without editions must fail, unlike the list queries, which return an empty
            // success.
            Assert.False(none.IsSuccess);
        }

        [Fact]
        public async Task Prerequisites_are_created_listed_and_deleted()
        {
            var area = new AreaFormacion { Nombre = "Finanzas" };
            var basic = Data.Edicion(Course(area, "101", "Excel"), "11-01-01-26");
            var advanced = Data.Edicion(Course(area, "102", "Excel avanzado"), "11-02-01-26");
            await F.Seed(basic, advanced);

            // The prerequisite is given by the target edition's id and the account code of the
            // prerequisite edition.
            var create = await F.Send(new Application.CAT.CATPrerequisitos.Create.Command { Prerequisito = new CATPrerequisitos { CATEdicionesId = advanced.Id, PrerequisitoCodigoCuenta = "11-01-01-26" } });
            var list = await F.Send(new Application.CAT.CATPrerequisitos.List.Query { CATEdicionesId = advanced.Id });

            Assert.True(create.IsSuccess);
            var stored = Assert.Single(list.Value);
            // The listed row names the prerequisite edition "Excel - Edición 1" and shows the
            // target edition's code and course name.
            Assert.Equal(("Excel - Edición 1", "11-02-01-26", "Excel avanzado"), (stored.NombrePrerequisito, stored.CodigoCuentaEdicion, stored.NombreCurso));

            var delete = await F.Send(new Application.CAT.CATPrerequisitos.Delete.Command { Id = stored.Id });

            Assert.True(delete.IsSuccess);
            Assert.Equal(0, await F.Query(db => db.CATPrerequisitos.CountAsync()));
        }

        [Fact]
        public async Task Prerequisites_refuse_missing_ids_unknown_editions_and_unknown_deletes()
        {
            var area = new AreaFormacion { Nombre = "Finanzas" };
            var advanced = Data.Edicion(Course(area, "102", "Excel avanzado"), "11-02-01-26");
            await F.Seed(advanced);

            // An empty prerequisite must give two validation errors.
            var invalid = new Application.CAT.CATPrerequisitos.Create.CommandValidator().Validate(new Application.CAT.CATPrerequisitos.Create.Command { Prerequisito = new CATPrerequisitos() });
            var unknownCode = await F.Send(new Application.CAT.CATPrerequisitos.Create.Command { Prerequisito = new CATPrerequisitos { CATEdicionesId = advanced.Id, PrerequisitoCodigoCuenta = "99-99" } });
            // Only one edition exists, so its id plus one matches no edition.
            var unknownTarget = await F.Send(new Application.CAT.CATPrerequisitos.Create.Command { Prerequisito = new CATPrerequisitos { CATEdicionesId = advanced.Id + 1, PrerequisitoCodigoCuenta = "11-02-01-26" } });
            var unknownDelete = await F.Send(new Application.CAT.CATPrerequisitos.Delete.Command { Id = 42 });

            Assert.False(invalid.IsValid);
            Assert.Equal(2, invalid.Errors.Count);
            Assert.False(unknownCode.IsSuccess);
            Assert.False(unknownTarget.IsSuccess);
            // Deleting an unknown id returns null, not a failed result.
            Assert.Null(unknownDelete);
            Assert.Equal(0, await F.Query(db => db.CATPrerequisitos.CountAsync()));
        }

        [Fact]
        public async Task Instructors_are_assigned_once_and_listed_by_DPI_with_their_Guid()
        {
            var area = new AreaFormacion { Nombre = "Finanzas" };
            var edition = Data.Edicion(Course(area, "101", "Excel"), "11-01-01-26");
            var person = await SeedPerson("docente");
            // The person gets the FACILITADOR_INTERNO role before being assigned.
            var role = new IdentityRole { Name = "FACILITADOR_INTERNO", NormalizedName = "FACILITADOR_INTERNO" };
            await F.Seed(edition, role, new IdentityUserRole<string> { UserId = person.AppUserId, RoleId = role.Id });

            // CATCursoId is given the edition's id.
            var create = await F.Send(new Application.CATCatedraticos.Create.Command { CATCursoId = edition.Id, SGPersonaId = person.AppUserId });
            // Assigning the same person to the same edition a second time must fail.
            var repeat = await F.Send(new Application.CATCatedraticos.Create.Command { CATCursoId = edition.Id, SGPersonaId = person.AppUserId });
            var list = await F.Send(new Application.CATCatedraticos.List.Query { CUI = person.DPI });

            Assert.True(create.IsSuccess);
            Assert.False(repeat.IsSuccess);
            var stored = await F.Query(db => db.CATCatedraticos.SingleAsync());
            // Create must store a non-empty Guid for the assignment.
            Assert.False(string.IsNullOrEmpty(stored.Guid));
            Assert.Equal(1, list.Value.RecordsTotal);
            var record = Assert.Single(list.Value.Records);
            // Listing by the person's DPI as CUI returns the assignment with that Guid and the
            // course name.
            Assert.Equal((stored.Guid, "Excel", person.DPI), (record.Guid, record.Curso, record.DPI));
        }
    }
}
