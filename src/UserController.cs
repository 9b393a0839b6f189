/*
 * Exposes a role-restricted controller whose route is api/User, the [controller] token being
 * replaced by the class name without its Controller suffix; it receives IUserService and IMapper
 * through its constructor.
 */
using AutoMapper;
using BusinessLayer.Services.UserServices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;


namespace EzPrms.Controllers
{
    [Authorize(Roles = "organization,staff")]
    [ApiController]
    [Route("api/[controller]")]
    public class UserController : ControllerBase
    {

        private readonly IUserService _userService;
        private readonly IMapper _mapper;
        public UserController(IUserService userService,
            IMapper mapper)
        {
            _userService = userService;
            _mapper = mapper;
        }
    }

}
