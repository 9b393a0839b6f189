/*
 * Registers a single AutoMapper map from RegisterUserDto to User, matching members by name.
 */
using AutoMapper;
using DataLayer.Dtos.UserDto;
using EzPrms.Models;

namespace EzPrms.AutoMapper
{
    public class MappingProfile : Profile
    {

        public MappingProfile()
        {
            CreateMap<RegisterUserDto, User>();
        }


    }
}
