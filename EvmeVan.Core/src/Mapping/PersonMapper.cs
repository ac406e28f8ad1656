/*
 * Converts between the Person storage entity and PersonDto in both directions, and applies DTO
 * edits onto an existing entity. Reads go through ToDto or ToMinimalDto. Creation goes through
 * ToEntity, which stamps the entity as a Speaker and fills identity and audit fields. Edits go
 * through UpdateEntity, which leaves the creation fields alone. ToDto, ToEntity and UpdateEntity
 * all derive RoleName with DeriveRoleName, so entity and DTO show the same name for a given Role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using EvmeVan.Data.Entities;

namespace EvmeVan.Core.Mapping
{
    public static class PersonMapper
    {
        /// <summary>
        /// Turns a role number into its AppRole member name. It falls back to "Participant" when
        /// AppRole does not define the number, or when the number is zero or negative. For example,
        /// 0 gives "Participant" even if AppRole defines a 0 member.
        /// </summary>
        private static string DeriveRoleName(int role)
        {
            return Enum.IsDefined(typeof(AppRole), role) && role > 0
                ? ((AppRole)role).ToString()
                : "Participant";
        }

        // Entity → DTO
        public static PersonDto ToDto(this Person entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));

            // Fields are copied one to one except RoleName, which is derived; IsDeleted, which
            // turns the stored integer flag into a bool; and the two DateTimeOffset values. When
            // the Unix conversion yields null, CreatedAt and ModifiedAt fall back to the current
            // time, so they can differ between calls for the same entity, while the raw Unix
            // fields are copied as they are.
            var dto = new PersonDto
            {
                // Identifiers
                Id = entity.Id,
                InternalCode = entity.InternalCode,
                InternalCodeStr = entity.InternalCodeStr,
                ExternalId = entity.ExternalId,
                ExternalId2 = entity.ExternalId2,
                ExternalId3 = entity.ExternalId3,
                ExternalId4 = entity.ExternalId4,

                // Personal Information
                Title = entity.Title,
                FirstName = entity.FirstName,
                LastName = entity.LastName,
                Initials = entity.Initials,
                Email = entity.Email,
                Email2 = entity.Email2,
                Email3 = entity.Email3,
                Mobile = entity.Mobile,
                Town = entity.Town,
                Country = entity.Country,
                CountryCode = entity.CountryCode,
                Organisation = entity.Organisation,
                Biography = entity.Biography,
                PhotoWebUri = entity.PhotoWebUri,

                // Role
                Role = entity.Role,
                RoleName = DeriveRoleName(entity.Role),

                // Barcodes
                InternalBarcode = entity.InternalBarcode,
                ExternalBarcode = entity.ExternalBarcode,

                // Status
                IsDeleted = entity.Deleted.IntToBool(),

                // Timestamps
                CreatedAtUnixUTC = entity.CreatedAtUnixUTC,
                ModifiedAtUnixUTC = entity.ModifiedAtUnixUTC,
                CreatedAt = MappingExtensions.UnixToDateTimeOffset(entity.CreatedAtUnixUTC) ?? DateTimeOffset.UtcNow,
                ModifiedAt = MappingExtensions.UnixToDateTimeOffset(entity.ModifiedAtUnixUTC) ?? DateTimeOffset.UtcNow,

                CreatedBy = entity.CreatedBy,
                ModifiedBy = entity.ModifiedBy,
                OperatorPin = entity.OperatorPin
            };

            return dto;
        }

        // Entity Collection → DTO Collection
        public static IEnumerable<PersonDto> ToDto(IEnumerable<Person> entities)
        {
            // A null sequence yields an empty one instead of throwing. The Select is lazy: nothing
            // is mapped until the result is enumerated, and a null element throws from ToDto only
            // then, not at this call.
            if (entities == null)
                return Enumerable.Empty<PersonDto>();

            return entities.Select(ToDto);
        }

        // DTO → Entity
        public static Person ToEntity(PersonDto dto, string? currentUser = null)
        {
            if (dto == null) throw new ArgumentNullException(nameof(dto));

            // One clock read serves both the creation fallback and the modified time, so a new
            // record without a creation time gets equal created and modified values.
            var currentTimestamp = MappingExtensions.GetCurrentUnixTimestamp();

            // A blank or whitespace Id gets a new GUID string; otherwise the DTO's Id is kept.
            // EntityType is always Speaker, whatever the DTO holds. LastNameClean is the last name
            // trimmed and upper-cased, so " smith " becomes "SMITH", and it stays null when
            // LastName is null. CreatedAtUnixUTC keeps the DTO value only when it is above 0, and
            // ModifiedAtUnixUTC is always now. CreatedBy falls back to currentUser, and ModifiedBy
            // is currentUser even when that is null.
            var entity = new Person
            {
                // Identifiers
                Id = string.IsNullOrWhiteSpace(dto.Id) ? MappingExtensions.NewGuidString() : dto.Id,
                InternalCode = dto.InternalCode,
                InternalCodeStr = dto.InternalCodeStr,
                EntityType = (int)EntityType.Speaker,
                EntityTypeName = Enums.EntityType.Speaker.ToString(),
                ExternalId = dto.ExternalId,
                ExternalId2 = dto.ExternalId2,
                ExternalId3 = dto.ExternalId3,
                ExternalId4 = dto.ExternalId4,

                // Personal Information
                Title = dto.Title,
                FirstName = dto.FirstName,
                LastName = dto.LastName,
                LastNameClean = dto.LastName?.Trim().ToUpperInvariant(),
                Initials = dto.Initials,
                Email = dto.Email,
                Email2 = dto.Email2,
                Email3 = dto.Email3,
                Mobile = dto.Mobile,
                Town = dto.Town,
                Country = dto.Country,
                CountryCode = dto.CountryCode,
                Organisation = dto.Organisation,
                Biography = dto.Biography,
                PhotoWebUri = dto.PhotoWebUri,

                // Role
                Role = dto.Role,
                RoleName = DeriveRoleName(dto.Role),

                // Barcodes
                InternalBarcode = dto.InternalBarcode,
                ExternalBarcode = dto.ExternalBarcode,

                // Operator/Kiosk PIN
                OperatorPin = dto.OperatorPin,

                // Status
                Deleted = dto.IsDeleted.BoolToInt(),

                // Timestamps
                CreatedAtUnixUTC = dto.CreatedAtUnixUTC > 0 ? dto.CreatedAtUnixUTC : currentTimestamp,
                ModifiedAtUnixUTC = currentTimestamp,

                // Audit
                CreatedBy = dto.CreatedBy ?? currentUser,
                ModifiedBy = currentUser
            };

            return entity;
        }

        // Update Entity from DTO
        public static void UpdateEntity(Person entity, PersonDto dto, string? currentUser = null, bool preserveTimestamp = false)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (dto == null) throw new ArgumentNullException(nameof(dto));

            // Update identifiers (preserve immutable ones)
            entity.ExternalId = dto.ExternalId;
            entity.ExternalId2 = dto.ExternalId2;
            entity.ExternalId3 = dto.ExternalId3;
            entity.ExternalId4 = dto.ExternalId4;

            // Only update InternalCodeStr if provided (allows external systems to set custom codes)
            // If dto.InternalCodeStr is null/empty, preserve existing value
            if (!string.IsNullOrWhiteSpace(dto.InternalCodeStr))
            {
                entity.InternalCodeStr = dto.InternalCodeStr;
            }

            // Update personal information
            entity.Title = dto.Title;
            // From Title on, every field is overwritten, nulls included, so a DTO that leaves a
            // field empty clears it on the entity; only InternalCodeStr above is guarded.
            entity.FirstName = dto.FirstName;
            entity.LastName = dto.LastName;
            // Recomputed with the same trim and upper-case rule as ToEntity, so the cleaned name
            // follows each edit of LastName.
            entity.LastNameClean = dto.LastName?.Trim().ToUpperInvariant();
            entity.Initials = dto.Initials;
            entity.Email = dto.Email;
            entity.Email2 = dto.Email2;
            entity.Email3 = dto.Email3;
            entity.Mobile = dto.Mobile;
            entity.Town = dto.Town;
            entity.Country = dto.Country;
            entity.CountryCode = dto.CountryCode;
            entity.Organisation = dto.Organisation;
            entity.Biography = dto.Biography;
            entity.PhotoWebUri = dto.PhotoWebUri;

            // Update role
            entity.Role = dto.Role;
            // RoleName is rebuilt from the new Role so the two cannot drift apart after an update.
            entity.RoleName = DeriveRoleName(dto.Role);

            // Update barcodes
            entity.InternalBarcode = dto.InternalBarcode;
            entity.ExternalBarcode = dto.ExternalBarcode;

            // Update operator PIN
            entity.OperatorPin = dto.OperatorPin;

            // Update status
            entity.Deleted = dto.IsDeleted.BoolToInt();

            // Update audit fields
            entity.ModifiedAtUnixUTC = preserveTimestamp && dto.ModifiedAtUnixUTC > 0
                ? dto.ModifiedAtUnixUTC
                : MappingExtensions.GetCurrentUnixTimestamp();
            // ModifiedAtUnixUTC above keeps the DTO's value only when preserveTimestamp is true
            // and that value is above 0; otherwise it becomes now. ModifiedBy takes currentUser as
            // given, so an update without a user clears the previous modifier.
            entity.ModifiedBy = currentUser;

            // Don't update: InternalCode, CreatedAtUnixUTC, CreatedBy (immutable)
        }

        // Entity → DTO with minimal fields (for lists)
        public static PersonDto ToMinimalDto(this Person entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));

            // Fills only identity, name, email, organisation, role number, photo and time fields.
            // RoleName, IsDeleted, barcodes, PIN and audit users keep the DTO's defaults, so
            // passing a minimal DTO to UpdateEntity would overwrite those entity fields with the
            // defaults. CreatedAt and ModifiedAt use the same current-time fallback as ToDto.
            return new PersonDto
            {
                Id = entity.Id,
                Title = entity.Title,
                FirstName = entity.FirstName,
                LastName = entity.LastName,
                Email = entity.Email,
                Organisation = entity.Organisation,
                Role = entity.Role,
                PhotoWebUri = entity.PhotoWebUri,
                CreatedAtUnixUTC = entity.CreatedAtUnixUTC,
                ModifiedAtUnixUTC = entity.ModifiedAtUnixUTC,
                CreatedAt = MappingExtensions.UnixToDateTimeOffset(entity.CreatedAtUnixUTC) ?? DateTimeOffset.UtcNow,
                ModifiedAt = MappingExtensions.UnixToDateTimeOffset(entity.ModifiedAtUnixUTC) ?? DateTimeOffset.UtcNow
            };
        }
    }
}
