-- One row per student enrolled in an edition (Estado above 0), with the edition's course data.
-- CourseId is the edition id, which is also the course id on the learning platform.
CREATE OR REPLACE VIEW "VStudentsGrades" AS
SELECT e."Id" AS "CourseId",
       c."Nombre" AS "CourseName",
       e."NumeroEdicion" AS "EditionNumber",
       a."Nombre" AS "AreaName",
       c."imageUrl" AS "CourseImage",
       e."FechaDeInicioDuracion" AS "StartDate",
       e."FechaDeFinalizacionDuracion" AS "EndDate",
       p."Nombres" || ' ' || p."Apellidos" AS "FullName",
       p."DPI" AS "Dpi",
       i."CalificacionTotal" AS "Grade",
       CAST(COUNT(*) OVER (PARTITION BY e."Id") AS integer) AS "AllGrades"
FROM "CATInscripciones" i
JOIN "CATEdiciones" e ON e."Id" = i."CATEdicionesId"
JOIN "CATCursos" c ON c."Id" = e."CATCursosId"
LEFT JOIN "AreaFormaciones" a ON a."Id" = c."AreaFormacionId"
JOIN "SGPersona" p ON p."AppUserId" = i."AppUserId"
WHERE i."Estado" > 0;
